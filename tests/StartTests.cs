/*
 * Starts puzzles through the player process (new, swapped, chosen, resumed) and checks both the
 * screens and the saved games they write. It then tests, in this process, the picture and shape
 * rules, the file-backed Prefs and the saved-games list. A player run gets a fresh data folder,
 * and a run that continues an earlier one is given the same folder. Screens cuts the printed
 * output into one chunk per `screen`, and Saved reads the saved-games list straight from a folder.
 * The in-process facts share Files, one backend folder that a static initializer creates before
 * they use Prefs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;
using static PlayerSession;

// J5-J8: starting a puzzle (new, chosen, from the chooser, resumed), and the rules they rest on:
// GamePrefs' picture and shape choice, Prefs on the file backend, the saved games list.
public class StartTests
{
	/// <summary>
	/// Waits for the menu, opens a new puzzle and gives its shape and picture time to load.
	/// </summary>
	const string NewGame = "wait 1; tap MainWindow/newPuzzleButton; wait 2.5; ";
	const string Bottom = "GameWindow/GameUI/newGameUI/bottom/";
	const string Pieces = "GameWindow/GameUI/newGameUI/top/newGamePiecesCount";
	const string Start = "tap " + Bottom + "startGameButton; ";

	// One part per `screen` (each starts with the menu background or the board), after what came before.
	static string[] Screens(string output)
	{
		// The lookahead keeps each marker line with the chunk it opens. Index 0 holds what was
		// printed before the first screen, and index n holds the n-th screen.
		return System.Text.RegularExpressions.Regex.Split(output, "\n(?=background/image \\[|GameWindow/Jigsaw/board/imageBackground \\[)");
	}

	static SavedGame[] Saved(string data)
	{
		// The in-process backend keeps prefs files at its folder's root, while a player data
		// folder keeps them under files/.
		using (var s = File.OpenRead(Path.Combine(data, data == Files ? "prefs-savedgames" : "files/prefs-savedgames")))
		{
			var d = (Prefs.PrefsData)new BinaryFormatter { Binder = new PrefsVersionDeserializationBinder() }.Deserialize(s);
			// Keys and values are parallel arrays, so the list is the value found at the index of
			// its key.
			return ((SavedGames)d.values[Array.IndexOf(d.keys, "savedgames")]).savedGames;
		}
	}

	[Fact]
	public void NewPuzzleLoadsShapeAndPictureAndShowsPieceCount()
	{
		// The first screen is taken mid-load, at 0.45 seconds, to catch the loading percentage.
		// The second is taken once the puzzle is ready.
		var s = Screens(PlayerSession.Run("wait 1; tap MainWindow/newPuzzleButton; wait 0.45; screen; wait 2.5; screen"));
		Assert.Matches("^[0-9]+%$", Text(s[1], "GameWindow/loading/loadingProgressWrapper/loadingText"));
		Assert.Equal("4 pieces", Text(s[2], Pieces));
		Assert.NotNull(PlayerSession.Shown(s[2], "GameWindow/Jigsaw/board/image"));
		Assert.Null(PlayerSession.Shown(s[2], "GameWindow/loading/background"));
		Assert.Null(PlayerSession.Shown(s[2], "MainWindow/newPuzzleButton"));
	}

	[Fact]
	public void NextShapeAndNextImageSwapThenStartScattersAndTimes()
	{
		string plain = PlayerSession.NewData(), data = PlayerSession.NewData();
		// This run starts a game without swapping anything, which gives the default shape and
		// picture to compare against.
		PlayerSession.Run(NewGame + Start + "wait 1", plain);
		var s = Screens(PlayerSession.Run(NewGame + "tap " + Bottom + "nextShapeButton; wait 1.5; screen; tap " + Bottom + "nextImageButton; wait 1.5; screen; "
			+ Start + "wait 2; tap GameWindow/GameUI/helpersButton; wait 0.5; screen", data));
		// The next shape has 9 pieces, and swapping the picture afterwards keeps it.
		Assert.Equal("9 pieces", Text(s[1], Pieces));
		Assert.Equal("9 pieces", Text(s[2], Pieces));
		Assert.Null(PlayerSession.Shown(s[3], Bottom + "startGameButton"));
		Assert.Equal("0/9", Text(s[3], "GameWindow/GameUI/JigsawTimer/timer/piecesText"));
		// After two seconds of play the timer shows one to three seconds.
		Assert.Matches("^00:0[1-3]$", Text(s[3], "GameWindow/GameUI/JigsawTimer/timer/text"));
		// At least three of the nine pieces must show on the board after the scatter.
		Assert.True(Enumerable.Range(0, 9).Count(i => PlayerSession.Shown(s[3], "GameWindow/Jigsaw/board/" + i) != null) >= 3);
		SavedGame before = Saved(plain)[0], after = Saved(data)[0];
		// The shape swap moves from index 1 to index 2 within collection 11.
		Assert.Equal(new[] { 11, 1, 11, 2 }, new[] { before.maskNid, before.maskIndex, after.maskNid, after.maskIndex });
		Assert.NotEqual(before.imageNid * 100 + before.imageIndex, after.imageNid * 100 + after.imageIndex);
		// The swapped picture never comes from collection 11, which is the shape collection.
		Assert.NotEqual(11, after.imageNid);
	}

	[Fact]
	public void ChooserStartsTheTappedShapeOrPicture()
	{
		string data = PlayerSession.NewData(), chooser = "tap MainWindow/myPuzzlesButton; wait 1.5; ";
		// Taps hit covers at fixed screen spots: the shape chooser, then a shape in it. After
		// leaving, a drag scrolls the chooser down to a picture collection at 162,345, and then a
		// preview inside it is tapped.
		var s = Screens(PlayerSession.Run("wait 1; " + chooser + "screen; tap 337,574; wait 1.5; screen; tap 512,574; wait 2.5; screen; tap GameWindow/GameUI/newGameUI/top/exitNewButton; wait 1.5; "
			+ chooser + "drag 600,150 600,450; wait 1; tap 162,345; wait 1.5; screen; tap CollectionWindow/swipebox/preview-2-2; wait 2.5; screen; " + Start + "wait 1", data));
		// Three covers, each 163x187, sit on the row at y 481.
		Assert.Equal(3, s[1].Split('\n').Count(l => l.StartsWith("BundlesWindow/verticalSwipeBox/horizontalSwipeBox(Clone)/swipebox/image [") && l.Contains(",481 163x187]")));
		Assert.Contains("BundlesWindow/verticalSwipeBox/label [58,106 208x20] a=1 \"Nature & Landscapes\"", s[1]);
		Assert.Equal("Classic Cuts", Text(s[2], "ShapeSelectWindow/verticalSwipeBox/label"));
		Assert.Equal("9 pieces", Text(s[3], Pieces));
		// A game started from a chosen shape offers no next-shape button. One started from a
		// chosen picture (s[5]) does.
		Assert.Null(PlayerSession.Shown(s[3], Bottom + "nextShapeButton"));
		Assert.Equal("Landscapes", Text(s[4], "CollectionWindow/title"));
		Assert.Equal("4 pieces", Text(s[5], Pieces));
		Assert.NotNull(PlayerSession.Shown(s[5], Bottom + "nextShapeButton"));
		SavedGame g = Saved(data)[0];
		// preview-2-2 is saved as image index 3 of collection 2, paired with shape 11.1.
		Assert.Equal(new[] { 2, 3, 11, 1 }, new[] { g.imageNid, g.imageIndex, g.maskNid, g.maskIndex });
		// Surprise me scatters the pieces at once: visible, and the tray opens with them.
		string blind = PlayerSession.Run("wait 1; " + chooser + "tap 162,574; wait 2.5; " + Start + "wait 6; screen");
		// All four tray slots show with alpha 1. The null-conditional counts a missing slot as not
		// shown.
		Assert.Equal(4, Enumerable.Range(0, 4).Count(i => PlayerSession.Shown(blind, "GameWindow/horizontalPanel/panel/swipebox/" + i)?.Contains(" a=1") == true));
	}

	[Fact]
	public void SavedCoverReopensThePuzzleAsLeft()
	{
		string data = PlayerSession.NewData(), piece = "GameWindow/Jigsaw/board/0", timer = "GameWindow/GameUI/JigsawTimer/timer/", tray = "GameWindow/horizontalPanel/panel/swipebox/";
		// Dragging tray piece 0 onto 279,558 places it. Pausing and going to the menu then saves
		// the game.
		var a = Screens(PlayerSession.Run(NewGame + Start + "wait 5; drag " + tray + "0 279,558 0.5; wait 3; tap GameWindow/GameUI/helpersButton; wait 0.5; screen; "
			+ "tap GameWindow/GameUI/pauseButton; wait 1; tap GameWindow/GameUI/pauseMenu/menuButton; wait 2", data));
		SavedGame g = Saved(data)[0];
		// One piece of four gives progress 25, and the saved time is 9 seconds.
		Assert.Equal(new[] { 25, 9 }, new[] { g.progress, g.time });
		// Tapping 300,400 on the menu reopens the saved cover.
		var b = Screens(PlayerSession.Run("wait 1; tap 300,400; wait 3; tap GameWindow/GameUI/helpersButton; wait 0.5; screen", data));
		Assert.Equal(PlayerSession.Shown(a[1], piece), PlayerSession.Shown(b[1], piece));
		Assert.Equal("1/4", Text(b[1], timer + "piecesText"));
		// With the colon removed, "00:10" parses as 10, which holds below one minute. Play resumes
		// from the saved time plus one to three seconds.
		Assert.InRange(int.Parse(Text(b[1], timer + "text").Replace(":", "")), g.time + 1, g.time + 3);
		// The loose pieces are back on the tray, which shuffles them each time it opens.
		foreach (int i in new[] { 1, 2, 3 })
			Assert.NotNull(PlayerSession.Shown(b[1], tray + i));
		// A resumed game skips the start button.
		Assert.Null(PlayerSession.Shown(b[1], Bottom + "startGameButton"));
	}

	// Rule tests: in this process, with prefs on their own folder and the shipped collections.
	static readonly string Files = AddBackend();

	static string AddBackend()
	{
		// Starts the engine, then points Prefs at a fresh folder of its own. That path is returned
		// for the file checks.
		InProcessEngine.Start();
		string dir = PlayerSession.NewData();
		Prefs.AddBackend(new PrefsBackends.FSBackend(dir));
		return dir;
	}

	static Collection Shipped(int id, int count)
	{
		InProcessEngine.Start();
		// Builds a collection over the shipped images in streaming assets, with no categories, so
		// the rules run without server content.
		return new Collection { id = id, imagesCount = count, imagesPath = Application.streamingAssetsPath + "/data/" + id + "/images", categories = new Category[0] };
	}

	[Fact]
	public void PicturesWithTheirOwnShapeAreAvoidedAndShapesWrapAround()
	{
		// cuts (collection 11, two images) is both a picture collection and the only shape
		// collection.
		Collection cuts = Shipped(11, 2), land = Shipped(2, 3), city = Shipped(3, 3);
		Main.imageCollections = new List<Collection> { cuts, land, city };
		Main.shapeCollections = new List<Collection> { cuts };
		// A fixed seed makes the 30 draws repeat from run to run.
		UnityEngine.Random.seed = 3;
		for (int i = 0; i < 30; i++)
		{
			var picture = GamePrefs.GetImageCollection();
			Assert.NotSame(cuts, picture.Key);
			Assert.InRange(picture.Value, 0, 2);
		}
		GamePrefs.SetCurrent(cuts);
		var shapes = new List<int>();
		// The loop's increment calls NextShape after every pass, including the last one.
		for (int i = 0; i < 3; i++, GamePrefs.NextShape())
		{
			var shape = GamePrefs.GetShapeCollection();
			Assert.Same(cuts, shape.Key);
			shapes.Add(shape.Value);
		}
		// With two shapes the index goes 0, 1, then wraps back to 0.
		Assert.Equal(new[] { 0, 1, 0 }, shapes);
		// Three NextShape calls leave the stored index at 1 (0→1→0→1), one step past the last
		// value read.
		Assert.Equal(1, PlayerPrefs.GetInt("current-collection-shape-image-index"));
	}

	[Fact]
	public void GameDataRoundTripsThroughFilePrefsUntilRemoved()
	{
		// Negative coordinates, a negative index and shared connectedPieces lists must survive the
		// file round trip unchanged.
		var gd = new Jigsaw.GameData { timeSpent = 75, pieces = new[] {
			new Jigsaw.PieceData { index = 0, x = 1235, y = -500, angle = 900, connectedPieces = new[] { 0, 1 } },
			new Jigsaw.PieceData { index = 1, x = 2235, y = -500, angle = 900, connectedPieces = new[] { 0, 1 } },
			new Jigsaw.PieceData { index = 2, x = 10, y = 20, placed = true, connectedPieces = new[] { 2 } },
			new Jigsaw.PieceData { index = -2, x = 9 } } };
		// Save writes a file named "prefs-" plus the key into the backend folder.
		new Prefs("save-rt", p => { p.Set("gamedata", gd); p.Set("other", 5); p.Save(); });
		Assert.True(File.Exists(Path.Combine(Files, "prefs-save-rt")));
		Jigsaw.GameData back = null;
		// A value of another type read through Get<GameData> gives the default null, while the
		// untyped Get returns the stored 5.
		new Prefs("save-rt", p => { back = p.Get<Jigsaw.GameData>("gamedata", null); Assert.Null(p.Get<Jigsaw.GameData>("other", null)); Assert.Equal(5, p.Get("other")); });
		Assert.Equal(75, back.timeSpent);
		Assert.Equal(new[] { 1235, -500, 900, 2235, 10, 20, 9 }, new[] { back.pieces[0].x, back.pieces[0].y, back.pieces[0].angle, back.pieces[1].x, back.pieces[2].x, back.pieces[2].y, back.pieces[3].x });
		Assert.Equal(new[] { 0, 1 }, back.pieces[1].connectedPieces);
		Assert.Equal(new[] { false, false, true }, back.pieces.Take(3).Select(pd => pd.placed));
		// Removal drops both the stored values and the file.
		Prefs.RemovePrefs("save-rt");
		new Prefs("save-rt", p => back = p.Get<Jigsaw.GameData>("gamedata", null));
		Assert.Null(back);
		Assert.False(File.Exists(Path.Combine(Files, "prefs-save-rt")));
	}

	[Fact]
	public void SavedGamesListNewestFirstHideUnplayableAndRemoveDropsTheSave()
	{
		// Collections are keyed by id, and collection 2 has three images.
		Main.collections = new Dictionary<int, Collection> { { 11, Shipped(11, 2) }, { 2, Shipped(2, 3) } };
		SavedGames.Init(() => { });
		Func<string[]> list = () => SavedGames.GetSavedGames().Select(g => g.imageNid + "." + g.imageIndex + "-" + g.maskNid + "." + g.maskIndex).ToArray();
		// Before anything is added, the list holds the two games 11.1-11.1 and 11.2-11.2.
		Assert.Equal(new[] { "11.1-11.1", "11.2-11.2" }, list());
		// Adding one and two ticks to the current time makes played the newer entry.
		SavedGame hidden = new SavedGame(2, 4, 11, 1, DateTime.Now.Ticks + 1), played = new SavedGame(2, 3, 11, 1, DateTime.Now.Ticks + 2);
		SavedGames.Add(hidden);
		SavedGames.Add(played);
		new Prefs("save-" + played.gameId, p => { p.Set("gamedata", new Jigsaw.GameData()); p.Save(); });
		// played, which has game data saved, comes first. hidden is left out; it has no game data
		// and an image index of 4, past collection 2's three images.
		Assert.Equal(new[] { "2.3-11.1", "11.1-11.1", "11.2-11.2" }, list());
		SavedGames.Init(() => { });
		// Reloading shows the file keeps both entries, newest first.
		Assert.Equal(new[] { played.gameId, hidden.gameId }, Saved(Files).Take(2).Select(g => g.gameId));
		SavedGames.Remove(played);
		Assert.False(File.Exists(Path.Combine(Files, "prefs-save-" + played.gameId)));
		Assert.Equal(new[] { "11.1-11.1", "11.2-11.2" }, list());
		// Removal takes played out of the file as well, leaving hidden and the two default games.
		Assert.Equal(3, Saved(Files).Length);
	}
}
