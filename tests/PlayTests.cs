using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// J9-J13: playing a puzzle, and the rules of joining, placing, turning and tweens under them.
public class PlayTests
{
	const string Start = "wait 1; tap MainWindow/newPuzzleButton; wait 2; {0}tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 5; ";
	const string Board = "GameWindow/Jigsaw/board/", Tray = "GameWindow/horizontalPanel/panel/", Help = "GameWindow/GameUI/helper/";

	// The rect [x, y, w, h] of the object at path in each `screen` listing where it was seen.
	static List<float[]> Rects(string output, string path)
	{
		return output.Split('\n').Where(l => l.StartsWith(path + " [")).Select(l => l.Substring(path.Length + 2).Split(']')[0].Split(' ', ',', 'x')
			.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray()).ToList();
	}

	static Vector2 Centre(float[] r) { return new Vector2(r[0] + r[2] / 2, r[1] + r[3] / 2); }

	[Fact]
	public void J9DroppedPieceJoinsItsNeighbourAndMagnetPlacesTheGroup()
	{
		string output = PlayerSession.Run(string.Format(Start, "") +
			"drag " + Tray + "swipebox/0 300,450 0.5; drag " + Tray + "swipebox/1 500,300 0.5; wait 0.5; drag " + Board + "1 150,404; wait 1; screen; " +
			"drag " + Board + "1 732,404; wait 1; screen; drag " + Board + "0 313,558; wait 1; screen");
		List<float[]> p0 = Rects(output, Board + "0"), p1 = Rects(output, Board + "1");
		// Put on the wrong side it stays loose and the timer stays hidden; beside piece 0 it snaps to (432, -34) px.
		Assert.True((Centre(p1[0]) - Centre(p0[0]) - new Vector2(432, -34)).magnitude > 300);
		Assert.Null(PlayerSession.Shown(output.Substring(0, output.IndexOf(Board + "1 [")), "GameWindow/GameUI/JigsawTimer/timer/piecesText"));
		Assert.True((Centre(p1[1]) - Centre(p0[1]) - new Vector2(432, -34)).magnitude < 2);
		Assert.EndsWith("\"0/4\"", PlayerSession.Shown(output.Substring(0, output.LastIndexOf(Board + "imageBackground [")), "GameWindow/GameUI/JigsawTimer/timer/piecesText"));
		// Near piece 0's home (its cx, cy scaled to the screen) the magnet places the whole group.
		Assert.True((Centre(p0[2]) - new Vector2(313, 558)).magnitude < 2);
		Assert.True((Centre(p1[2]) - Centre(p0[2]) - new Vector2(432, -34)).magnitude < 2);
		Assert.EndsWith("\"2/4\"", PlayerSession.Shown(output, "GameWindow/GameUI/JigsawTimer/timer/piecesText"));
		Assert.Matches("\"00:1[0-9]\"$", PlayerSession.Shown(output, "GameWindow/GameUI/JigsawTimer/timer/text"));
	}

	[Fact]
	public void J10DoubleTapAndTwoFingersTurnAPiece()
	{
		string turn = "down 0 517,438; wait 0.2; down 1 {0}; wait 0.2; move 1 {1}; wait 0.2; up 1 {1}; up 0 517,438; wait 0.5; screen; ";
		string output = PlayerSession.Run(string.Format(Start, "") + "drag " + Tray + "swipebox/0 500,450 0.5; wait 0.5; " +
			"tap " + Board + "0; tap " + Board + "0; wait 0.5; screen; tap GameWindow/GameUI/helpersButton; wait 0.5; tap " + Help + "autorotateButton; wait 0.3; tap " + Board + "0; tap " + Board + "0; wait 0.5; screen; " +
			"tap " + Help + "autorotateButton; wait 0.3; tap " + Board + "0; tap " + Board + "0; wait 0.5; screen; " +
			string.Format(turn, "517,190", "717,438") + string.Format(turn, "150,438", "517,700"));
		var sizes = Rects(output, Board + "0").Select(r => r[2] + "x" + r[3]).ToArray();
		// The saved autorotate (on) keeps it upright; a quarter turn without autorotate, back upright with it;
		// a second finger on the tray's blocker turns nothing, one on the board turns the held piece by the fingers' angle (-90).
		Assert.Equal(new[] { "536x350", "350x536", "536x350", "536x350", "350x536" }, sizes);
	}

	[Fact]
	public void J11TrayGivesTakesSwitchesScrollsAndShowsEdges()
	{
		const string V = "GameWindow/verticalPanel/panel/swipebox/";
		string output = PlayerSession.Run(string.Format(Start, "tap GameWindow/GameUI/newGameUI/bottom/nextShapeButton; wait 2; ") +
			"screen; tap " + Tray + "switchButton; wait 1.5; screen; drag 825,550 825,150 0.5; wait 1.5; screen; " +
			"drag " + V + "7 400,400 0.5; wait 1; screen; drag " + Board + "7 825,450 0.5; wait 1; screen; " +
			"tap GameWindow/GameUI/helpersButton; wait 0.5; tap " + Help + "edgesButton; wait 1.5; screen");
		// 3x3: the middle piece 4 stays off the tray while only edges are shown.
		Assert.Equal(8, Enumerable.Range(0, 9).Count(i => Rects(output, Tray + "swipebox/" + i).Count == 1));
		Assert.Empty(Rects(output, Tray + "swipebox/4"));
		Assert.Single(Rects(output, Tray + "switchButton"));
		var p0 = Rects(output, V + "0");
		// A drag along the tray that began on a piece scrolls the tray and leaves the piece on it.
		Assert.InRange(p0[0][1] - p0[1][1], 170, 180);
		var p7 = Rects(output, V + "7");
		// Piece 7 leaves the tray for one listing (given to the board), then is taken back.
		Assert.Equal(4, p7.Count);
		Assert.Single(Rects(output, Board + "7"));
		Assert.Single(Rects(output, V + "4"));
	}

	[Fact]
	public void J12PinchTripleTapSliderAndPanMoveTheBoardUntilLocked()
	{
		string tap3 = "tap 512,500; tap 512,500; tap 512,500; wait 1.5; screen; ";
		string pinch = "down 0 400,500; wait 0.1; down 1 600,500; wait 0.1; move 1 800,500; wait 0.2; up 1 800,500; up 0 400,500; wait 1; ";
		string output = PlayerSession.Run(string.Format(Start, "") + tap3 + "tap " + Tray + "arrowButton; wait 1.5; screen; " + tap3 +
			"drag GameWindow/GameUI/zoomRuller/zoomControl 50,254; wait 1.5; screen; drag 512,500 712,600; wait 1.5; screen; " + pinch + "screen; " +
			"tap GameWindow/GameUI/helpersButton; wait 0.5; tap " + Help + "lockButton; wait 0.5; " + pinch + tap3 + "drag 512,500 712,600; wait 1.5; screen");
		var b = Rects(output, Board + "imageBackground");
		// The tray's fitted zoom ignores a triple tap; closed, it goes back to 0.5 (466 px wide).
		Assert.Equal(927, b[0][2], 0);
		Assert.Equal(466, b[1][2], 0);
		Assert.True(b[2][2] > 700);
		Assert.True(b[3][2] < b[2][2] * 0.8f);
		Assert.InRange(b[4][2] - b[3][2], -2, 2);
		Assert.True(b[4][0] - b[3][0] > 100 && b[4][1] - b[3][1] > 50);
		Assert.True(b[5][2] > b[4][2] * 1.5f);
		Assert.All(new[] { b[6], b[7] }, r => Assert.True(r.Zip(b[5], (x, y) => Math.Abs(x - y)).Max() < 3));
		Assert.Equal(6, Rects(output, "GameWindow/GameUI/zoomRuller/zoomControl").Count);
	}

	[Fact]
	public void J13HelpersChangePlayAndPersist()
	{
		string data = PlayerSession.NewData();
		string output = PlayerSession.Run(string.Format(Start, "") + "tap GameWindow/GameUI/helpersButton; wait 0.5; tap " + Help + "autorotateAllButton; " +
			"tap " + Help + "maskButton; tap " + Help + "previewButton; wait 1; screen; tap " + Help + "previewButton; wait 1; screen", data);
		// With both the mask and the image preview off the image under the board is not drawn.
		Assert.Single(Rects(output, Board + "image"));
		string prefs = File.ReadAllText(Path.Combine(data, "PlayerPrefs.txt"));
		Assert.Contains("helper-autorotate-all\t0", prefs);
		Assert.Contains("helper-mask\t0", prefs);
		Assert.Contains("helper-preview\t1", prefs);
		output = PlayerSession.Run(string.Format(Start, "") + "screen; tap GameWindow/GameUI/helpersButton; wait 0.5; screen; tap " + Help + "autorotateAllButton; wait 2; screen", data);
		Assert.NotNull(PlayerSession.Shown(output, Help + "maskButton/off"));
		var tray = Enumerable.Range(0, 4).Select(i => Rects(output, Tray + "swipebox/" + i)).ToArray();
		// Scattered at random angles, then all turned upright (84 wide on the tray) by autorotate all.
		Assert.Contains(tray, r => r[0][2] != 84);
		Assert.All(tray, r => Assert.Equal(84, r[2][2], 0));
	}

	// Rules, in process: pieces on a Jigsaw whose touch manager has no mask, so it reads no input.
	static Piece[] Pieces(params int[] cxcy)
	{
		InProcessEngine.Start();
		var jig = new GameObject("jigsaw").AddComponent<Jigsaw>();
		jig.touchManager = new GameObject("camera").AddComponent<JigsawTouchManager>();
		int n = cxcy.Length / 2;
		jig.pieces = new Piece[n];
		for (int i = 0; i < n; i++)
		{
			var p = jig.pieces[i] = new GameObject("" + i).AddComponent<Piece>();
			p.jigsaw = jig; p.index = i; p.cx = cxcy[2 * i]; p.cy = cxcy[2 * i + 1]; p.tr = p.transform; p.pieceMesh = new Mesh();
			p.colliderSize = Vector2.one; p.mainPiece = p; p.connectedPieces = new List<Piece> { p }; p.connectedPiecesField = new bool[n];
			p.connectedPiecesField[i] = true;
		}
		foreach (var p in jig.pieces) p.neighbors = jig.pieces.Where(q => q != p).ToArray();
		return jig.pieces;
	}

	// Every (piece, neighbour or null for home, position, angle) TryConnections reports.
	static List<string> Connections(Piece piece, bool rotate, bool exact)
	{
		var found = new List<string>();
		Action<Piece, Piece, Vector3, float> add = (a, b, pos, ang) => found.Add(a.index + ">" + (b == null ? "home" : "" + b.index) + string.Format(CultureInfo.InvariantCulture, " {0:0.##},{1:0.##} {2}", pos.x, pos.y, ang));
		typeof(JigsawTouchManager).GetMethod("TryConnections", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(piece.jigsaw.touchManager, new object[] { piece, rotate, exact, add });
		return found;
	}

	[Fact]
	public void NeighbourSnapNeedsReachAndAngleAndMagnetNeedsHome()
	{
		GamePrefs.magnetHelper = false;
		var p = Pieces(0, 0, 100, 0);
		p[0].SetXYandAngle(0, 0, 350);
		// Piece 1 belongs 1 unit right of piece 0 along its angle; a 1x1 piece reaches a squared 0.3.
		p[1].SetXYandAngle(1.35f, 0.1f, 10);
		Assert.Equal(new[] { "1>0 0.98,-0.17 350" }, Connections(p[1], false, false));
		Assert.Empty(Connections(p[1], false, true));
		p[1].SetXYandAngle(1.55f, 0.1f, 10);
		Assert.Empty(Connections(p[1], false, false));
		p[1].SetXYandAngle(1.2f, -0.1f, 60);
		Assert.Empty(Connections(p[1], false, false));
		Assert.Single(Connections(p[1], true, false));
		p[1].SetXYandAngle(0.99f, -0.17f, 350.05f);
		Assert.Single(Connections(p[1], false, true));
		// The magnet takes a piece to its home (cx, cy) / 100 at angle 0, only when on.
		p[0].SetXYandAngle(9, 9, 0);
		p[1].SetXYandAngle(1.3f, 0.3f, 30);
		Assert.Empty(Connections(p[1], false, false));
		GamePrefs.magnetHelper = true;
		Assert.Equal(new[] { "1>home 1,0 0" }, Connections(p[1], false, false));
		p[1].SetXYandAngle(1.3f, 0.3f, 50);
		Assert.Empty(Connections(p[1], false, false));
		GamePrefs.magnetHelper = false;
	}

	[Fact]
	public void JoinedGroupSharesPlacedAndMovesAndTurnsAsOne()
	{
		var p = Pieces(0, 0, 100, 0, 0, 100);
		p[0].SetXYandAngle(0, 0, 0);
		p[1].SetXYandAngle(1, 0, 0);
		p[2].SetXYandAngle(5, 5, 0);
		p[0].placed = true;
		p[1].ConnectTo(p[0]);
		p[2].ConnectTo(p[1]);
		Assert.All(p, q => Assert.True(q.placed && q.mainPiece == p[2] && q.connectedPieces.Count == 3));
		// Setting one piece to (2, 2) at 90 degrees swings the others about it by their cx, cy offsets.
		p[0].SetXYandAngle(2, 2, 90);
		Assert.Equal(new[] { "2.00,2.00 90", "2.00,3.00 90", "1.00,2.00 90" },
			p.Select(q => string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00} {2}", q.tr.localPosition.x, q.tr.localPosition.y, q.angle)));
	}

	[Fact]
	public void PlacingTheLastEdgeBringsTheHiddenInnerPiecesBack()
	{
		var p = Pieces(0, 0, 100, 0, 200, 0);
		var game = new GameObject("game");
		game.SetActive(false);
		GameWindow.instance = game.AddComponent<GameWindow>();
		GameWindow.instance.gameUI = game.AddComponent<GameUI>();
		p[0].isEdge = p[1].isEdge = p[0].placed = p[1].placed = true;
		p[2].gameObject.SetActive(false);
		bool edges = GamePrefs.edgesHelper;
		GamePrefs.edgesHelper = true;
		typeof(JigsawTouchManager).GetMethod("CheckEdgesHelper", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p[0].jigsaw.touchManager, null);
		GamePrefs.edgesHelper = edges;
		InProcessEngine.Frames(60);
		Assert.True(p[2].gameObject.activeSelf);
		Assert.Equal(1, p[2].tr.localScale.x, 2);
	}

	[Fact]
	public void TweensRunByFramesAfterTheirDelayAndStopByTag()
	{
		InProcessEngine.Frames(1);
		var log = new List<string>();
		float linear = -1, eased = -1, late = -1;
		GKTween.Value(0.5f, 0).From(0).To(30).Ease(GKTween.Ease.linear).OnUpdate(x => linear = x).Start();
		GKTween.Value(0.5f, 0).From(0).To(1).OnUpdate(x => eased = x).Start();
		GKTween.Value(0.25f, 0.25f).From(0).To(1).Ease(GKTween.Ease.linear).OnUpdate(x => late = x).Start();
		GKTween.Delay(0.1f, () => log.Add("done")).OnFinal(() => log.Add("final")).OnComplete(GKTween.Delay(0.1f, () => log.Add("next"))).Start();
		GKTween.Value(0.1f, 0).OnComplete(() => log.Add("stopped?")).OnFinal(() => log.Add("stop")).Tags("a", "b").Start();
		GKTween.Delay(0.1f, () => log.Add("other")).Tags("c").Start();
		InProcessEngine.Frames(2);
		GKTween.Stop("b");
		InProcessEngine.Frames(13);
		Assert.Equal(15, linear, 1);
		Assert.Equal(0.75f, eased, 2);
		Assert.Equal(-1, late);
		Assert.Equal(new[] { "stop", "done", "final", "other", "next" }, log);
		InProcessEngine.Frames(8);
		Assert.InRange(late, 0.4f, 0.6f);
		InProcessEngine.Frames(15);
		Assert.Equal(30, linear);
		Assert.Equal(1, late);
	}
}
