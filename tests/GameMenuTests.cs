using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// J14-J16: the pause menu, finishing a puzzle and the picture's info text.
public class GameMenuTests
{
	const string UI = "GameWindow/GameUI/", Menu = "GameWindow/GameUI/pauseMenu/", End = "GameWindow/end/GameEnd/buttons/";
	const string Tray = "GameWindow/horizontalPanel/panel/swipebox/", Board = "GameWindow/Jigsaw/board/";
	// With seed 2 the new puzzle is Landscapes picture 1 (the one with an info text): its info box tapped away, started.
	const string Landscape1 = "wait 1; tap MainWindow/newPuzzleButton; wait 2; tap 100,700; tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 6; ";
	// The 2x2 puzzle of seed 1 (picture 2.2) put together: 2 and 3 joined loose, then each group dragged home (magnet on).
	const string Solve = "wait 1; tap MainWindow/newPuzzleButton; wait 2; tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 6; " +
		"drag " + Tray + "2 300,450; wait 1; drag " + Tray + "3 732,415; wait 1; drag " + Board + "2 279,243; wait 1; " +
		"drag " + Tray + "0 870,450; wait 1; drag " + Board + "0 314,558; wait 1; drag " + Tray + "1 570,450; wait 1; drag " + Board + "1 746,524; wait 10; ";

	// The `screen` listings in order (each ends with the chat's IMGUI window).
	static string[] Screens(string output)
	{
		return Regex.Split(output, @"\nWindow 20,20 ");
	}

	static string Prefs(string data)
	{
		return File.ReadAllText(Path.Combine(data, "PlayerPrefs.txt"));
	}

	// The game ids in the saved games list (as stored, "image|mask|time|n").
	static string[] SavedIds(string data)
	{
		string text = new string(File.ReadAllBytes(Path.Combine(data, "files", "prefs-savedgames")).Select(b => b >= 32 && b < 127 ? (char)b : '\n').ToArray());
		return Regex.Matches(text, @"\d+\.\d+\|\d+\.\d+\|\d+\|\d+").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
	}

	[Fact]
	public void J14PausesResumesMutesShowsInfoRestartsAndAbandonsOnYesOnly()
	{
		string data = PlayerSession.NewData();
		string[] s = Screens(PlayerSession.Run(Landscape1 +
			"tap " + UI + "pauseButton; wait 1; screen; tap " + UI + "playButton; wait 1; screen; " +
			"tap " + UI + "pauseButton; wait 1; tap " + Menu + "soundButton; wait 0.5; tap " + UI + "infoButton; wait 1; screen; tap " + UI + "infoButton; wait 1; screen; " +
			"tap 100,700; wait 1; tap " + UI + "pauseButton; wait 1; tap " + Menu + "restartButton; wait 3; screen; tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 6; " +
			"tap " + UI + "pauseButton; wait 1; tap " + Menu + "removeButton; wait 1; tap GameWindow/abandon/noButton; wait 1; screen; " +
			"tap " + Menu + "removeButton; wait 1; tap GameWindow/abandon/yesButton; wait 4; screen", data, 2));
		Assert.NotNull(PlayerSession.Shown(s[0], Menu + "restartButton"));
		Assert.NotNull(PlayerSession.Shown(s[0], UI + "playButton"));
		Assert.Null(PlayerSession.Shown(s[1], Menu + "restartButton"));
		Assert.NotNull(PlayerSession.Shown(s[1], UI + "pauseButton"));
		// While paused the info button lies behind the pause fade: a tap there resumes and opens no info box.
		Assert.Null(PlayerSession.Shown(s[2], "GameRefs/info/infoBox/infoText"));
		Assert.StartsWith("GameRefs/info/infoBox/infoText [", PlayerSession.Shown(s[3], "GameRefs/info/infoBox/infoText"));
		Assert.Contains("\"Mountain lake at dawn.", s[3]);
		Assert.NotNull(PlayerSession.Shown(s[4], "GameWindow/GameUI/newGameUI/bottom/startGameButton"));
		// "No" closes the question and stays paused; "yes" goes to the menu and drops only the restarted game.
		Assert.Null(PlayerSession.Shown(s[5], "GameWindow/abandon/question"));
		Assert.NotNull(PlayerSession.Shown(s[5], Menu + "removeButton"));
		Assert.NotNull(PlayerSession.Shown(s[6], "MainWindow/newPuzzleButton"));
		Assert.Contains("i\tgk-sounds-mute\t1", Prefs(data));
		string[] ids = SavedIds(data);
		Assert.Equal(3, ids.Length);
		Assert.Single(ids, id => id.StartsWith("2.1|11.1|"));
	}

	[Fact]
	public void J15LastJoinShowsTheEndWithStatsSavesToAlbumPreviewsAndReplays()
	{
		string data = PlayerSession.NewData();
		File.WriteAllText(Path.Combine(data, "PlayerPrefs.txt"), "i\tbest-time-2.2-11.1\t100\n");
		string output = PlayerSession.Run(Solve + "tap 500,400; wait 0.5; screen; tap " + End + "saveButton; wait 4; " +
			"tap " + End + "gridButton; wait 1; screen; tap 500,400; wait 1; screen; tap " + End + "replayButton; wait 3; screen", data);
		string[] s = Screens(output);
		// A tap on the end screen outside preview changes nothing.
		Assert.NotNull(PlayerSession.Shown(s[0], End + "replayButton"));
		Assert.NotNull(PlayerSession.Shown(s[0], Board + "shine"));
		int time = int.Parse(Regex.Match(PlayerSession.Shown(s[0], End + "yourTime"), "\"(\\d+) sec\"$").Groups[1].Value);
		Assert.InRange(time, 8, 40);
		Assert.EndsWith("\"4\"", PlayerSession.Shown(s[0], End + "pieces"));
		// Every button that shows lies on the 1024-pixel-wide screen.
		Assert.All(s[0].Split('\n').Where(l => l.StartsWith(End) && l.Contains("Button [")).Select(l => Regex.Match(l, @"\[(-?\d+),\d+ (\d+)x").Groups),
			g => Assert.InRange(int.Parse(g[1].Value), 0, 1024 - int.Parse(g[2].Value)));
		Assert.EndsWith("\"" + (int)Math.Round(4 / (time / 60.0), MidpointRounding.ToEven) + " pieces/min\"", PlayerSession.Shown(s[0], End + "avgSpeed"));
		Assert.EndsWith("\"" + DateTime.Now.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture) + "\"", PlayerSession.Shown(s[0], End + "dateFinished"));
		Assert.Contains("i\tbest-time-2.2-11.1\t" + time + "\n", Prefs(data));
		Assert.Contains("EtceteraAndroid: save to gallery " + Path.Combine(data, "cache") + "/screenshot.png", output);
		Assert.True(File.Exists(Path.Combine(data, "cache", "screenshot.png")));
		// The preview slides the buttons away; the next tap brings them back.
		Assert.Null(PlayerSession.Shown(s[1], End + "replayButton"));
		Assert.NotNull(PlayerSession.Shown(s[2], End + "replayButton"));
		Assert.NotNull(PlayerSession.Shown(s[3], "GameWindow/GameUI/newGameUI/bottom/startGameButton"));
		Assert.Null(PlayerSession.Shown(s[3], End + "yourTime"));
		foreach (string hidden in new[] { "facebookButton", "twitterButton", "emailButton" })
			Assert.DoesNotContain(End + hidden + " [", output);
	}

	[Fact]
	public void BestTimeIsKeptWhenTheFinishIsSlower()
	{
		string data = PlayerSession.NewData();
		File.WriteAllText(Path.Combine(data, "PlayerPrefs.txt"), "i\tbest-time-2.2-11.1\t5\n");
		PlayerSession.Run(Solve, data);
		Assert.Contains("i\tbest-time-2.2-11.1\t5\n", Prefs(data));
	}

	[Fact]
	public void J16InfoTextShowsWithoutItsLinkHidesOnTapAndOpensTheLinkFromTheBox()
	{
		string output = PlayerSession.Run("wait 1; tap MainWindow/newPuzzleButton; wait 2; screen; tap 100,700; wait 1; screen; " +
			"tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 6; tap " + UI + "infoButton; wait 1; screen; " +
			"tap GameRefs/info/infoBox/infoText/background; wait 1; screen", null, 2);
		string[] s = Screens(output);
		Assert.Matches("\nGameRefs/info/infoBox/infoText \\[[^\\]]*\\] a=1 \"Mountain lake at dawn.\nPhoto: Example Studio \"\n", s[0]);
		// A tap beside the box only hides it; a tap on the box hides it and opens the link once.
		Assert.Null(PlayerSession.Shown(s[1], "GameRefs/info/infoBox/infoText"));
		Assert.NotNull(PlayerSession.Shown(s[2], "GameRefs/info/infoBox/infoText"));
		Assert.Null(PlayerSession.Shown(s[3], "GameRefs/info/infoBox/infoText"));
		Assert.Single(Regex.Matches(output, "EtceteraAndroid: web view http://www.example.com/lake\n").Cast<Match>());
		// Next image onto a picture without a text hides the info button.
		output = PlayerSession.Run("wait 1; tap MainWindow/newPuzzleButton; wait 2; tap 100,700; tap GameWindow/GameUI/newGameUI/bottom/nextImageButton; wait 2; screen", null, 2);
		Assert.NotNull(PlayerSession.Shown(output, "GameWindow/Jigsaw/board/image"));
		Assert.Null(PlayerSession.Shown(output, UI + "infoButton"));
	}
}
