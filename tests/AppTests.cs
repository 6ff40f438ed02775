/*
 * Checks the game end to end in two ways. Script tests pass a command script to PlayerSession.Run;
 * they split the printed output into one part per screen dump and read the saved PlayerPrefs.txt
 * back from the data folder. A second Run with the same folder from NewData acts as a restart.
 * In-process tests start InProcessEngine, call game classes directly and advance time with Frames.
 * They share static state across tests (the GKWindow stack, PlayerPrefs, GamePrefs), so each test
 * resets or destroys what it touches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static PlayerSession;

// J1-J4, J20, J21: launch, statistics, quit and back, content update, alerts, settings; and the
// rules they rest on: the windows' shared history and the statistics kept in PlayerPrefs.
public class AppTests
{
	/// <summary>
	/// Path of the menu's statistics label, which the statistics tests read and tap.
	/// </summary>
	const string Status = "MainWindow/statusText";
	/// <summary>
	/// Opens the store from the main menu. It ends in "; " so more commands can be appended
	/// directly.
	/// </summary>
	const string Store = "wait 1; tap MainWindow/morePuzzlesButton; wait 1; ";
	// Plays a new puzzle: starts it, drops the first tray piece on its home spot (the magnet
	// places it) and plays on a few seconds.
	const string Play = "wait 1; tap MainWindow/newPuzzleButton; wait 2; tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 5; "
		+ "drag GameWindow/horizontalPanel/panel/swipebox/0 279,558 0.5; wait 1; ";

	/// <summary>
	/// Splits the output at each "background/image [" entry and drops the text before the first
	/// one, such as log lines. A screen that shows no background therefore joins the part before it
	/// instead of starting its own.
	/// </summary>
	static string[] Screens(string output)
	{
		return output.Split(new[] { "background/image [" }, StringSplitOptions.None).Skip(1).ToArray();
	}

	/// <summary>
	/// Returns the raw third tab field of the first PlayerPrefs.txt line whose key matches, or null
	/// if none does. The type letter is ignored and escapes are not undone, so an int comes back as
	/// text such as "1".
	/// </summary>
	static string Pref(string data, string key)
	{
		return File.ReadAllLines(Path.Combine(data, "PlayerPrefs.txt")).Select(l => l.Split('\t')).Where(f => f[1] == key).Select(f => f[2]).FirstOrDefault();
	}

	/// <summary>
	/// First launch on an empty data folder adds the default games, so two covers show, and today's
	/// statistics start at zero.
	/// </summary>
	[Fact]
	public void LaunchShowsOneCoverPerSavedGameAndTodaysStatistics()
	{
		string data = PlayerSession.NewData();
		var s = Screens(PlayerSession.Run("wait 1.5; screen; tap MainWindow/rightArrowButton; wait 1.5; screen; tap MainWindow/leftArrowButton; wait 1.5; screen", data));
		Assert.Equal(2, Count(s[0], "MainWindow/gamesSwipeBox/image"));
		Assert.Equal("Today: 0 pieces, 00:00 minutes", Text(s[0], Status));
		// An arrow moves the covers to the next one (as far as the last cover's limit) and back.
		Assert.Equal(new[] { "667", "467", "667" }, s.Select(p => Shown(p, "MainWindow/gamesSwipeBox/image").Split('[', ',')[1]));
		Assert.Equal("1", Pref(data, "first-time-run-add-default-games"));
	}

	[Fact]
	public void StatisticsSwapAndSurviveARestart()
	{
		string data = PlayerSession.NewData();
		// After one placed piece the game is left through the pause menu. The second of two taps
		// 0.2 s apart does not swap the label back, since s[1] shows the total; a later single tap
		// returns to today.
		var s = Screens(PlayerSession.Run(Play + "tap GameWindow/GameUI/pauseButton; wait 1; tap GameWindow/GameUI/pauseMenu/menuButton; wait 1.5; screen; "
			+ "tap " + Status + "; wait 0.2; tap " + Status + "; wait 1; screen; tap " + Status + "; wait 1; screen", data));
		Assert.Equal("Today: 1 pieces, 00:00 minutes", Text(s[0], Status));
		Assert.Equal("Total: 1 pieces, 00:00 minutes", Text(s[1], Status));
		Assert.Equal("Today: 1 pieces, 00:00 minutes", Text(s[2], Status));
		// The Play script spends about 6 s in the game, and the range allows for timing slack.
		// Under a minute still prints as 00:00.
		Assert.InRange(int.Parse(Pref(data, "total-seconds")), 3, 15);
		// Back on the menu after leaving it with the total shown, a tap shows the total again.
		s = Screens(PlayerSession.Run("wait 1.5; screen; tap " + Status + "; wait 1; screen; tap MainWindow/settingsButton; wait 1; key escape; wait 1; screen; tap " + Status + "; wait 1; screen", data));
		Assert.Equal("Today: 1 pieces, 00:00 minutes", Text(s[0], Status));
		Assert.Equal("Total: 1 pieces, 00:00 minutes", Text(s[1], Status));
		Assert.Equal("Today: 1 pieces, 00:00 minutes", Text(s[2], Status));
		Assert.Equal("Total: 1 pieces, 00:00 minutes", Text(s[3], Status));
	}

	[Fact]
	public void EscapeGoesBackThroughEveryWindowThenQuits()
	{
		// Escape twice 0.1 s apart steps back only once, from the collection to the bundle,
		// because s[1] shows the bundle window. There are seven screen commands but only six
		// dumps: the last one never runs because the session ends on Application.Quit.
		string o = PlayerSession.Run(Store + "tap 160,600; wait 1; tap 160,520; wait 1; screen; key escape; wait 0.1; key escape; wait 1; screen; "
			+ "tap BundleWindow/backButton; wait 1; screen; key escape; wait 1; tap MainWindow/settingsButton; wait 0.6; screen; key escape; wait 0.6; screen; "
			+ "key escape; wait 0.5; screen; wait 1.5; screen");
		var s = Screens(o);
		Assert.Equal("Classic Cuts", Text(s[0], "CollectionWindow/title"));
		Assert.Equal("Puzzle Shapes", Text(s[1], "BundleWindow/titleText"));
		Assert.Null(PlayerSession.Shown(s[1], "CollectionWindow/title"));
		Assert.NotNull(PlayerSession.Shown(s[2], "StoreWindow/backButton"));
		Assert.NotNull(PlayerSession.Shown(s[3], "SettingsWindow/musicButton"));
		Assert.NotNull(PlayerSession.Shown(s[4], "MainWindow/settingsButton"));
		Assert.Null(PlayerSession.Shown(s[4], "SettingsWindow/musicButton"));
		// Half a second after the final escape the fade is partly drawn, with alpha between 0.1
		// and 0.9, before the quit.
		Assert.Matches("a=0\\.[1-9]", PlayerSession.Shown(s[5], "Camera2D/fade"));
		Assert.Equal(6, s.Length);
		Assert.EndsWith("Log: Application.Quit", o.Trim());
	}

	[Fact]
	public void NewerServerContentRebuildsTheOpenStore()
	{
		string data = PlayerSession.NewData();
		// The store is opened without the usual wait, then rebuilt from newer server content
		// listing four bundles. The server's value is then found in the cached JSON.
		var s = Screens(PlayerSession.Run("tap MainWindow/morePuzzlesButton; wait 2; screen; tap 512,600; wait 1.5; screen", data));
		Assert.Equal(4, Count(s[0], "StoreWindow/verticalSwipeBox/horizontalSwipeBox(Clone)/swipebox/image"));
		Assert.Equal("Animals", Text(s[1], "BundleWindow/titleText"));
		Assert.Contains("\"1710000000\"", File.ReadAllText(Path.Combine(data, "cache/app_1.json")));
	}

	[Fact]
	public void FailedPurchaseShowsProgressThenAnErrorThatClosesOnItsButton()
	{
		const string Alert = "AlertWindow/window/";
		// The first screen is taken with no wait after the unlock tap, so it catches the progress
		// alert. The second tap on leftButton comes after the first has closed the alert.
		var s = Screens(PlayerSession.Run(Store + "tap 337,600; wait 1.5; tap BundleWindow/unlockButton; screen; wait 1; screen; "
			+ "tap " + Alert + "buttons/leftButton; tap " + Alert + "buttons/leftButton; wait 1; screen; key escape; wait 1.5; screen; "
			+ "tap 160,600; wait 1; tap 160,520; wait 1; tap 512,220; wait 3; screen"));
		Assert.Equal("Connecting...", Text(s[0], "AlertWindow/progress/progressText"));
		Assert.NotNull(PlayerSession.Shown(s[0], "AlertWindow/progress/dotc"));
		Assert.Equal("Failed!", Text(s[1], Alert + "title"));
		Assert.Equal("The purchase of bundle_paid failed: this store takes no payments.", Text(s[1], Alert + "message"));
		Assert.Equal("Close", Text(s[1], Alert + "buttons/leftButton/text"));
		Assert.Null(PlayerSession.Shown(s[1], "AlertWindow/progress/dotc"));
		Assert.Null(PlayerSession.Shown(s[2], Alert + "title"));
		Assert.Equal("Masterpieces", Text(s[2], "BundleWindow/titleText"));
		Assert.NotNull(PlayerSession.Shown(s[3], "StoreWindow/backButton"));
		// The closed alert takes no more taps: the shape preview under its Close button starts a puzzle
		// (the game's listing has no menu background, so it ends the last part).
		Assert.NotNull(PlayerSession.Shown(s[3], "GameWindow/GameUI/newGameUI/bottom/startGameButton"));
	}

	[Fact]
	public void SettingsMuteMusicAndSoundsAndKeepItAfterARestart()
	{
		string data = PlayerSession.NewData();
		// Shared opening of the settings window for both sessions of this test.
		const string Open = "wait 1.5; tap MainWindow/settingsButton; wait 1; screen; ";
		var s = Screens(PlayerSession.Run(Open + "tap SettingsWindow/musicButton; wait 0.5; tap SettingsWindow/soundsButton; wait 0.5; tap SettingsWindow/backButton; wait 1; screen", data));
		// The child shown is the opposite of the current state: "off" while sound plays and "on"
		// while muted, as the restart below confirms.
		Assert.NotNull(PlayerSession.Shown(s[0], "SettingsWindow/musicButton/off"));
		Assert.NotNull(PlayerSession.Shown(s[1], "MainWindow/settingsButton"));
		Assert.Equal("1", Pref(data, "gk-music-mute"));
		Assert.Equal("1", Pref(data, "gk-sounds-mute"));
		// After the restart both buttons start muted from the saved prefs. One tap unmutes music
		// and saves 0.
		s = Screens(PlayerSession.Run(Open + "tap SettingsWindow/musicButton; wait 0.5; screen", data));
		Assert.NotNull(PlayerSession.Shown(s[0], "SettingsWindow/musicButton/on"));
		Assert.NotNull(PlayerSession.Shown(s[0], "SettingsWindow/soundsButton/on"));
		Assert.NotNull(PlayerSession.Shown(s[1], "SettingsWindow/musicButton/off"));
		Assert.Equal("0", Pref(data, "gk-music-mute"));
	}

	/// <summary>
	/// A bare window on a new GameObject, enough for the history calls below.
	/// </summary>
	static GKWindow Window(string name)
	{
		return new GameObject(name).AddComponent<GKWindow>();
	}

	[Fact]
	public void HistoryReturnsInReverseOrderWithArgumentsAndKeepsTwenty()
	{
		InProcessEngine.Start();
		((List<KeyValuePair<GKWindow, GKWindow.Argument>>)typeof(GKWindow).GetField("stack", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
		GKWindow a = Window("a"), b = Window("b"), c = Window("c");
		a.argument = new GKWindow.Argument("from a");
		a.SwitchTo(b, GKWindow.Switch.MoveUp, new GKWindow.Argument("to b"));
		// 40 frames let each MoveUp or MoveDown transition finish before the active states are
		// checked.
		InProcessEngine.Frames(40);
		b.SwitchTo(c, GKWindow.Switch.MoveUp);
		InProcessEngine.Frames(40);
		Assert.Equal(new[] { false, false, true }, new[] { a, b, c }.Select(w => w.gameObject.activeSelf));
		c.SwitchBack(GKWindow.Switch.MoveDown);
		InProcessEngine.Frames(40);
		Assert.Equal(new[] { false, true, false }, new[] { a, b, c }.Select(w => w.gameObject.activeSelf));
		// Going back hands a window the argument it was switched to with. a gets back the argument
		// it held when it left.
		Assert.Equal("to b", b.argument.Get<string>());
		b.SwitchBack(GKWindow.Switch.MoveDown);
		InProcessEngine.Frames(40);
		Assert.Equal(new[] { true, false, false }, new[] { a, b, c }.Select(w => w.gameObject.activeSelf));
		Assert.Equal("from a", a.argument.Get<string>());
		// With the history empty, SwitchBack leaves a shown.
		a.SwitchBack(GKWindow.Switch.MoveDown);
		InProcessEngine.Frames(40);
		Assert.True(a.gameObject.activeSelf);

		// 25 switches without running frames push 25 entries, but only the last 20 (arguments 5 to
		// 24) are kept.
		for (int i = 0; i < 25; i++)
		{
			a.argument = new GKWindow.Argument(i);
			a.SwitchTo(b, GKWindow.Switch.MoveUp);
		}
		var back = new List<int>();
		for (int i = 0; i < 21; i++)
		{
			b.SwitchBack(GKWindow.Switch.MoveDown);
			back.Add(a.argument.Get<int>());
		}
		// 20 backs restore 24 down to 5. The 21st finds the history empty and leaves a's argument
		// at 5.
		Assert.Equal(Enumerable.Range(5, 20).Reverse().Concat(new[] { 5 }), back);
		InProcessEngine.Frames(40);
		// Destroyed so these windows do not leak into later tests.
		foreach (var w in new[] { a, b, c }) UnityEngine.Object.Destroy(w.gameObject);
		InProcessEngine.Frames(1);
	}

	[Fact]
	public void TextBreaksAtNewlinesAndWrapsCharsAtItsWidth()
	{
		InProcessEngine.Start();
		// Every char from 32 to 255 is 10 wide and 20 tall with an advance of 10, so widths are
		// easy to count.
		var font = new GKDataFont { size = 20, lineHeight = 20, pages = new[] { new GKDataCharPage { material = new Material(Shader.Find("GameKit/Alpha Blended")) } },
			chars = Enumerable.Range(32, 224).Select(i => new GKDataCharInfo { id = i, width = 10, height = 20, xAdvance = 10 }).ToArray() };
		var t = new GameObject("text").AddComponent<GKText>();
		t.info = new GKTextInfo { wrapByWord = false, resolutionData = new GKTextResolutionsInfo { font = font, fontSize = 100, maxWidth = 25 } };
		// Sets the text, rebuilds the mesh and returns its bounds height, which grows with the
		// number of drawn lines.
		Func<string, float> height = s => { t.text = s; t.UpdateMesh(); return t.mesh.bounds.size.y; };
		// Four chars of 10 in a width of 25 make two lines of two; line breaks alone draw nothing.
		Assert.Equal(height("aa\naa"), height("aaaa"), 3);
		Assert.Equal(0, height("\n\n"));
		UnityEngine.Object.Destroy(t.gameObject);
	}

	[Fact]
	public void StatisticsLoadForTodayResetOnANewDayAndAreSavedOnPause()
	{
		InProcessEngine.Start();
		// The date is stored as dd-MM-yy text; a match with today keeps today's counts.
		PlayerPrefs.SetString("today-date", DateTime.Today.ToString("dd-MM-yy"));
		PlayerPrefs.SetInt("today-pieces", 3);
		PlayerPrefs.SetInt("today-seconds", 70);
		PlayerPrefs.SetInt("total-pieces", 9);
		PlayerPrefs.SetInt("total-seconds", 700);
		GamePrefs.Init();
		Assert.Equal(new[] { 3, 70, 9, 700 }, new[] { GamePrefs.todayPieces, GamePrefs.todaySeconds, GamePrefs.totalPieces, GamePrefs.totalSeconds });
		// Any stored date other than today counts as a new day. Today's values reset to 0, totals
		// stay, and the date is rewritten to today.
		PlayerPrefs.SetString("today-date", "01-01-01");
		GamePrefs.Init();
		Assert.Equal(new[] { 0, 0, 9, 700 }, new[] { GamePrefs.todayPieces, GamePrefs.todaySeconds, GamePrefs.totalPieces, GamePrefs.totalSeconds });
		Assert.Equal(DateTime.Today.ToString("dd-MM-yy"), PlayerPrefs.GetString("today-date"));
		GamePrefs.todayPieces = 2;
		GamePrefs.totalSeconds = 760;
		// One frame runs before the pause. Pausing writes GamePrefs' values back into PlayerPrefs,
		// which are read from memory here, not from the file.
		InProcessEngine.Frames(1);
		EngineHost.ApplicationPause(true);
		EngineHost.ApplicationPause(false);
		Assert.Equal(2, PlayerPrefs.GetInt("today-pieces"));
		Assert.Equal(760, PlayerPrefs.GetInt("total-seconds"));
	}
}
