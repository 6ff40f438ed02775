using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;

// J5-J8: starting a puzzle (new, chosen, from the chooser, resumed), and the rules they rest on:
// GamePrefs' picture and shape choice, Prefs on the file backend, the saved games list.
public class StartTests
{
	const string NewGame = "wait 1; tap MainWindow/newPuzzleButton; wait 2.5; ";
	const string Bottom = "GameWindow/GameUI/newGameUI/bottom/";
	const string Pieces = "GameWindow/GameUI/newGameUI/top/newGamePiecesCount";
	const string Start = "tap " + Bottom + "startGameButton; ";

	static string[] Screens(string output)
	{
		return output.Split(new[] { "background/image [" }, StringSplitOptions.None).Skip(1).ToArray();
	}

	static string Text(string screen, string path)
	{
		string line = PlayerSession.Shown(screen, path);
		return line == null ? null : line.Substring(line.IndexOf('"')).Trim('"', '\r');
	}

	static SavedGame[] Saved(string data)
	{
		using (var s = File.OpenRead(Path.Combine(data, "files/prefs-savedgames")))
		{
			var d = (Prefs.PrefsData)new BinaryFormatter { Binder = new PrefsVersionDeserializationBinder() }.Deserialize(s);
			return ((SavedGames)d.values[Array.IndexOf(d.keys, "savedgames")]).savedGames;
		}
	}

	[Fact]
	public void NewPuzzleLoadsShapeAndPictureAndShowsPieceCount()
	{
		var s = PlayerSession.Run("wait 1; tap MainWindow/newPuzzleButton; wait 0.45; screen; wait 2.5; screen").Split(new[] { "GameWindow/Jigsaw/board/imageBackground" }, StringSplitOptions.None);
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
		PlayerSession.Run(NewGame + Start + "wait 1", plain);
		var s = PlayerSession.Run(NewGame + "tap " + Bottom + "nextShapeButton; wait 1.5; screen; tap " + Bottom + "nextImageButton; wait 1.5; screen; "
			+ Start + "wait 2; tap GameWindow/GameUI/helpersButton; wait 0.5; screen", data).Split(new[] { "GameWindow/Jigsaw/board/imageBackground" }, StringSplitOptions.None);
		Assert.Equal("9 pieces", Text(s[1], Pieces));
		Assert.Equal("9 pieces", Text(s[2], Pieces));
		Assert.Null(PlayerSession.Shown(s[3], Bottom + "startGameButton"));
		Assert.Equal("0/9", Text(s[3], "GameWindow/GameUI/JigsawTimer/timer/piecesText"));
		Assert.Matches("^00:0[1-3]$", Text(s[3], "GameWindow/GameUI/JigsawTimer/timer/text"));
		Assert.True(Enumerable.Range(0, 9).Count(i => PlayerSession.Shown(s[3], "GameWindow/Jigsaw/board/" + i) != null) >= 3);
		SavedGame before = Saved(plain)[0], after = Saved(data)[0];
		Assert.Equal(new[] { 11, 1, 11, 2 }, new[] { before.maskNid, before.maskIndex, after.maskNid, after.maskIndex });
		Assert.NotEqual(before.imageNid * 100 + before.imageIndex, after.imageNid * 100 + after.imageIndex);
		Assert.NotEqual(11, after.imageNid);
	}
}
