/*
 * The start: builds in code the scene that Unity would load (cameras with their touch managers,
 * GKResolutionManager, Main, GameRefs, every window with the fields its code reaches, blank
 * placeholder art made with GameKit's own CreateObject/CreateSprite and a placeholder font), then
 * runs it at 60 frames a second of real time, fed by one command a line from stdin (see README).
 * Everything is made inactive first and activated at the end, so Awake finds the whole scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Static state shared by the scene helpers: Build sets res, W, H, white, mat and font before it
/// calls Spr, Txt or Swipe, and those helpers read these fields, so the order inside Build matters.
/// </summary>
static class Player {
	/// <summary>
	/// Index of the current resolution. Every per-resolution info array built here has only this
	/// slot filled.
	/// </summary>
	static int res;
	/// <summary>
	/// Half of GKResolutionManager's width and height. Layouts place objects between -W and W and
	/// between -H and H, so the screen's edges are at ±W and ±H.
	/// </summary>
	static float W, H;
	static Texture2D white;
	static Material mat;
	static GKDataFont font;
	/// <summary>
	/// Root objects that Build activates at its end. Windows not added here stay inactive after
	/// Build.
	/// </summary>
	static readonly List<GameObject> shown = new List<GameObject>();
	/// <summary>
	/// Filled by the stdin reader thread and drained by the main loop. It is a concurrent queue
	/// because two threads touch it.
	/// </summary>
	static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
	/// <summary>
	/// Actions to run, at most one per frame. Only the main thread reads or writes this queue.
	/// </summary>
	static readonly Queue<Action> steps = new Queue<Action>();
	/// <summary>
	/// Set by the reader thread once stdin ends. It is volatile so the main loop sees the change
	/// without locking.
	/// </summary>
	static volatile bool eof;
	static readonly CultureInfo inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Arguments are read as flag and value pairs. "--screen 1280x800" gives w=1280 and h=800.
	/// Unknown flags skip their value, and a lone trailing argument is ignored because the loop
	/// needs i + 1 &lt; args.Length.
	/// </summary>
	static int Main(string[] args) {
		// Without --seed the seed comes from the tick count, so runs differ. Passing a fixed seed
		// makes them repeatable.
		int w = 1024, h = 768, seed = Environment.TickCount;
		string data = "userdata";
		for (int i = 0; i + 1 < args.Length; i += 2) {
			if (args[i] == "--screen") { var s = args[i + 1].Split('x'); w = int.Parse(s[0]); h = int.Parse(s[1]); }
			else if (args[i] == "--data") data = args[i + 1];
			else if (args[i] == "--seed") seed = int.Parse(args[i + 1]);
		}
		// The Assets folder is the first one found walking up from the program's folder, else from the current one.
		DirectoryInfo dir = null;
		// The first walk leaves dir at null only if it found nothing, so the second start is then
		// used. If the first walk found Assets, dir is kept, and the second walk stops at once
		// because its condition already fails.
		foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory })
			for (dir = dir ?? new DirectoryInfo(start); dir != null && !Directory.Exists(Path.Combine(dir.FullName, "Assets")); ) dir = dir.Parent;
		// The program exits with code 1 before the engine is started.
		if (dir == null) { Console.Error.WriteLine("no Assets folder found"); return 1; }
		// The data folder is created relative to the current directory. Its full path is then
		// handed to the engine.
		Directory.CreateDirectory(data);
		// The engine must be started before Build, because Build creates GameObjects and reads
		// GKResolutionManager.
		EngineHost.Start(w, h, Path.GetFullPath(data), Path.Combine(dir.FullName, "Assets"), seed);
		Build();
		// Run returns on a quit command, at the end of stdin, or when EngineHost.QuitRequested is
		// set.
		Run();
		// PlayerPrefs are saved once, after the loop has ended.
		PlayerPrefs.Save();
		Console.Out.Flush();
		// Environment.Exit ends the process with code 0 whatever other threads are still running,
		// so the return after it is not reached.
		Environment.Exit(0);
		return 0;
	}

	// ---- scene ----

	static void Build() {
		// Cameras, layouts and the GameKit object come first and active: the art below needs them.
		var c2 = Cam("Camera2D", true, 1, 1);
		// A perspective camera that draws only the piece layer. Its depth of 0 is below the 2D
		// camera's depth of 1, so the 2D camera renders after it and the UI appears on top.
		var c3 = Cam("JigsawCamera", false, 1 << Jigsaw.PIECE_LAYER, 0);
		// The 2D touch manager takes layer mask 1, which is layer 0, the layer every UI object
		// here is on.
		var t2 = c2.gameObject.AddComponent<GKTouchManager>();
		t2.layerMask = 1;
		t2.precessKeyboard = true;
		// The piece-layer touch manager is given the 2D manager as its parentManager, which links
		// the two.
		var t3 = c3.gameObject.AddComponent<JigsawTouchManager>();
		t3.layerMask = 1 << Jigsaw.PIECE_LAYER;
		t3.parentManager = t2;
		var rm = new GameObject("GKResolutionManager").AddComponent<GKResolutionManager>();
		rm.resolutionsData = ScriptableObject.CreateInstance<GKDataResolution>();
		// Each "WxH" string is split into width and height. For example, "1280x800" gives 1280 and
		// 800. Only index 0, 1024x768, is marked as default, and every entry is tagged as Android.
		rm.resolutionsData.resolutions = new[] { "1024x768", "1280x800", "1280x720", "1024x600", "800x480" }.Select((s, i) => new GKResolution {
			name = s, width = int.Parse(s.Split('x')[0]), height = int.Parse(s.Split('x')[1]), platforms = (int)GKResolution.Platform.Android, isDefault = i == 0 }).ToArray();
		rm.camera2Ds = new[] { c2 };
		rm.camera3Ds = new[] { c3 };
		rm.cameraRectUpdate = new Camera[0];
		// Init is called only after resolutionsData and the camera arrays are set, and res, width
		// and height are read only after Init.
		GKResolutionManager.Init();
		res = GKResolutionManager.resolution;
		W = GKResolutionManager.width / 2;
		H = GKResolutionManager.height / 2;
		rm.gameObject.AddComponent<ResolutionSpecificParams>();
		new GameObject("GameKit");
		GKBindingManager.Init();
		// A 4x4 texture used for every texture field and every material, so no art files are
		// needed.
		white = new Texture2D(4, 4);
		mat = Mat();
		// Enumerable.Range(32, 224) covers character codes 32 to 255. Each character is 10 by 20
		// with an advance of 11, so a five-letter label advances 55. The font's single page uses
		// the shared material.
		font = new GKDataFont { name = "placeholder", size = 20, lineHeight = 24, baseHeight = 20, pages = new[] { new GKDataCharPage { material = mat } },
			chars = Enumerable.Range(32, 224).Select(i => new GKDataCharInfo { id = i, width = 10, height = 20, xAdvance = 11 }).ToArray() };

		// These windows go into shown and are activated at the end of Build. The AlertWindow root
		// sits at z -8, closer to the camera at z -10 than anything else.
		var gr = Win<GameRefs>("GameRefs", true);
		var mn = Win<global::Main>("Main", true);
		var aw = Win<AlertWindow>("AlertWindow", true, -8);
		var ic = Win<IrcChat>("IrcChat", true);
		// A full-screen background sprite, 200W by 200H pixels, at z 5, behind the windows. It is
		// not a button.
		var bg = Go(null, "background");
		shown.Add(bg);
		Spr(bg.transform, "image", 0, 0, (int)(200 * W), (int)(200 * H), false, 5);
		var mw = Win<MainWindow>("MainWindow", true);
		// From SettingsWindow down to GameWindow, the windows are not added to shown and so remain
		// inactive after Build.
		var sw = Win<SettingsWindow>("SettingsWindow");
		var so = Win<StoreWindow>("StoreWindow");
		var bw = Win<BundlesWindow>("BundlesWindow");
		var bu = Win<BundleWindow>("BundleWindow");
		var cw = Win<CollectionWindow>("CollectionWindow");
		var ss = Win<ShapeSelectWindow>("ShapeSelectWindow");
		var gw = Win<GameWindow>("GameWindow");
		// Holder for the GKMusic components created below. It is activated with the other shown
		// roots.
		var music = Go(null, "Music");
		shown.Add(music);

		// Main menu
		Transform t = mw.transform;
		// Links from the main menu to the windows it opens.
		mw.settingsWindow = sw; mw.storeWindow = so; mw.bundlesWindow = bw; mw.bundleWindow = bu; mw.collectionWindow = cw; mw.gameWindow = gw;
		mw.gamesSwipeBox = Swipe(t, "gamesSwipeBox", 0, 0.3f, 2 * W, 4);
		// Row centres its names on x = 0. With three buttons 1.6 apart they sit at -1.6, 0 and
		// 1.6, one unit above the bottom edge.
		var b = Row(t, -H + 1, true, "newPuzzleButton", "myPuzzlesButton", "morePuzzlesButton");
		mw.newPuzzleButton = b[0]; mw.myPuzzlesButton = b[1]; mw.morePuzzlesButton = b[2];
		Label(b, "New puzzle", "My puzzles", "More puzzles");
		// With four buttons the x positions are -2.4, -0.8, 0.8 and 2.4.
		b = Row(t, H - 0.5f, true, "leaderboardsButton", "achievementsButton", "infoButton", "settingsButton");
		mw.leaderboardsButton = b[0]; mw.achievementsButton = b[1]; mw.infoButton = b[2]; mw.settingsButton = b[3];
		mw.leftArrowButton = Spr(t, "leftArrowButton", -W + 0.4f, 0.3f, 48, 96);
		mw.rightArrowButton = Spr(t, "rightArrowButton", W - 0.4f, 0.3f, 48, 96);
		// The status text gets a BoxCollider because it is created as a button.
		mw.statusText = Txt(t, "statusText", 0, -H + 0.3f, "", true);

		// Settings, store and choosers
		t = sw.transform;
		sw.mainWindow = mw;
		// The back buttons of these windows share this top-left spot at -W + 0.5 and H - 0.5.
		sw.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		// Tog returns the GKButton. Its button field is the sprite object that the window stores.
		sw.musicButton = Tog(t, "musicButton", -1, 0.5f).button;
		sw.soundsButton = Tog(t, "soundsButton", 1, 0.5f).button;
		b = Row(t, -1.5f, true, "giftButton", "helpButton", "supportButton", "moreGamesButton");
		sw.giftButton = b[0]; sw.helpButton = b[1]; sw.supportButton = b[2]; sw.moreGamesButton = b[3];
		t = so.transform;
		so.mainWindow = mw; so.bundleWindow = bu;
		so.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		so.restoreButton = Spr(t, "restoreButton", W - 0.5f, H - 0.5f);
		// Full width, and 1.2 units shorter than the screen, which leaves a strip at the top for
		// the header buttons.
		so.verticalSwipeBox = Swipe(t, "verticalSwipeBox", 0, 0, 2 * W, 2 * H - 1.2f, true);
		t = bw.transform;
		bw.mainWindow = mw; bw.bundleWindow = bu; bw.collectionWindow = cw; bw.shapeSelectWindow = ss; bw.storeWindow = so;
		bw.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		bw.restoreButton = Spr(t, "restoreButton", W - 0.5f, H - 0.5f);
		bw.verticalSwipeBox = Swipe(t, "verticalSwipeBox", 0, 0, 2 * W, 2 * H - 1.2f, true);
		bw.categoryLabel = Txt(t, "categoryLabel", 0, H - 0.5f);
		// These three texture fields share the one white texture.
		bw.surprisemeTexture = bw.myphotosTexture = bw.storeTexture = white;
		t = bu.transform;
		bu.mainWindow = mw; bu.collectionWindow = cw;
		bu.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		bu.unlockButton = Spr(t, "unlockButton", W - 1, H - 0.5f, 140, 50);
		// The price text is a child of the unlock button, so it moves with the button.
		bu.priceText = Txt(bu.unlockButton.transform, "priceText", 0, 0);
		bu.titleText = Txt(t, "titleText", 0, H - 0.5f);
		// Holds the description text, wrapped at a width of 7, together with the unlock sprite 4
		// units to its right.
		bu.description = Base(t, "description", 0, H - 1.4f);
		bu.descriptionText = Txt(bu.description.transform, "descriptionText", 0, 0, "", false, 7);
		bu.unlock = Spr(bu.description.transform, "unlock", 4, 0, 100, 40);
		bu.verticalSwipeBox = Swipe(t, "verticalSwipeBox", 0, -0.5f, 2 * W, 2 * H - 2, true);
		t = cw.transform;
		cw.bundleWindow = bu; cw.shapeSelectWindow = ss;
		// The cover goes on the left half at -W/2, and the title, description and buttons go on
		// the right half at W/2.
		cw.coverWrapper = Base(t, "coverWrapper", -W / 2, 1);
		cw.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		cw.swipebox = Swipe(t, "swipebox", 0, -H + 1.2f, 2 * W, 2);
		cw.title = Txt(t, "title", W / 2, 2.5f);
		cw.description = Txt(t, "description", W / 2, 1.5f, "", false, W - 0.5f);
		cw.buttons = Base(t, "buttons", W / 2, 0.3f);
		// The seven objects are laid out as a row and then all moved to the centre of buttons.
		// Both the transform and the per-resolution position are set, so they stack on top of each
		// other.
		b = Row(cw.buttons.transform, 0, true, "buyButton", "downloadButton", "resetButton", "upgradeButton", "downloadProgress", "upgradeProgress", "buyProgress");
		foreach (var o in b) o.transform.localPosition = o.info.resolutions[res].position = Vector2.zero;
		cw.buyButton = b[0]; cw.downloadButton = b[1]; cw.resetButton = b[2]; cw.upgradeButton = b[3];
		cw.downloadProgress = b[4]; cw.upgradeProgress = b[5]; cw.buyProgress = b[6];
		cw.learnMoreButton = Spr(cw.buttons.transform, "learnMoreButton", 0, -0.8f, 140, 50);
		// The unlock text is placed on upgradeButton, b[3], and the progress texts go on the
		// progress sprites b[4] to b[6].
		cw.buyText = Txt(b[0].transform, "buyText", 0, 0);
		cw.unlockText = Txt(b[3].transform, "unlockText", 0, 0);
		cw.downloadText = Txt(b[4].transform, "downloadText", 0, 0);
		cw.upgradeText = Txt(b[5].transform, "upgradeText", 0, 0);
		cw.buyProgressText = Txt(b[6].transform, "buyProgressText", 0, 0);
		// Only the download and reset buttons get fixed labels. The other buttons get their texts
		// from the fields above.
		Label(new[] { b[1], b[2] }, "Download", "Reset");
		t = ss.transform;
		ss.collectionWindow = cw;
		ss.backButton = Spr(t, "backButton", -W + 0.5f, H - 0.5f);
		ss.verticalSwipeBox = Swipe(t, "verticalSwipeBox", 0, 0, 2 * W, 2 * H - 1.2f, true);
		ss.categoryLabel = Txt(t, "categoryLabel", 0, H - 0.5f);

		// The game: Jigsaw on the piece layer, loading screen, UI, panels, end screen
		t = gw.transform;
		gw.mainWindow = mw;
		var jg = Go(t, "Jigsaw");
		// The layer is set before any child is made under the Jigsaw object. Go and Spr copy the
		// parent's layer, so the board and the image background also land on the piece layer and
		// are drawn by JigsawCamera.
		jg.layer = Jigsaw.PIECE_LAYER;
		// One Jigsaw component is shared by the game window and the settings window.
		var jig = gw.jigsaw = sw.jigsaw = jg.AddComponent<Jigsaw>();
		jig.touchManager = t3;
		jig.jigsawCamera = c3;
		jig.pieceShader = Shader.Find("Jigsaw/Piece");
		jig.clippedPieceShader = Shader.Find("Jigsaw/Clipped Piece");
		jig.shadowShader = Shader.Find("Jigsaw/Shadow");
		jig.imageMaterial = Mat("Jigsaw/Image");
		jig.shineMaterial = Mat("Jigsaw/Shine");
		jig.pieceShineMaterial = Mat("Jigsaw/Piece Shine");
		jig.board = Go(jg.transform, "board").transform;
		// A 2048 by 1536 sprite 0.05 behind the board's origin. It is not a button.
		jig.imageBackground = Spr(jig.board, "imageBackground", 0, 0, 2048, 1536, false, 0.05f).transform;
		// Clips are created with names only and carry no audio data.
		jig.rotateSound = new AudioClip { name = "rotate" };
		jig.touchSounds = new[] { new AudioClip { name = "touch" } };
		jig.fallSounds = new[] { new AudioClip { name = "fall" } };
		jig.matchSounds = new[] { new AudioClip { name = "match" } };
		// The music paths are relative to the Assets folder's parent.
		jig.previewMusic = Music(music, "previewMusic", "Assets/Resources/Music/preview.mp3");
		mn.endgameMusic = Music(music, "endgameMusic", "Assets/Resources/Music/endgame.mp3");

		// Loading screens sit at negative z, closer to the camera, which looks along +z from z
		// -10. secondLoading at z -1.6 is therefore drawn in front of loading at z -1.5.
		var ld = gw.loading = Base(t, "loading", 0, 0, -1.5f);
		Spr(ld.transform, "background", 0, 0, (int)(200 * W), (int)(200 * H), false, 0.1f);
		gw.loadingProgressWrapper = Base(ld.transform, "loadingProgressWrapper");
		// It gets its own Material instance, so changes to that material leave the shared mat and
		// the other sprites unchanged.
		gw.loadingProgress = Spr(gw.loadingProgressWrapper.transform, "loadingProgress", 0, -1, 400, 30, false, 0, Mat());
		gw.loadingText = Txt(gw.loadingProgressWrapper.transform, "loadingText", 0, -1.5f);
		var tips = gw.gameTips = Add<GameTips>(ld.transform, "GameTips", 0, 1);
		// Two tips at the same spot under GameTips.
		tips.tips = new GKBase[] { Txt(tips.transform, "tip1", 0, 0, "Double tap a piece to turn it"), Txt(tips.transform, "tip2", 0, 0, "Pinch to zoom the board") };
		gw.secondLoading = Base(t, "secondLoading", 0, 0, -1.6f);
		gw.secondLoadingProgress = Spr(gw.secondLoading.transform, "secondLoadingProgress", 0, 0, 400, 30, false, 0, Mat());

		var ab = Base(t, "abandon", 0, 0, -3);
		Txt(ab.transform, "question", 0, 0.6f, "Abandon this puzzle?");
		// The yes and no buttons are reused by GameEnd, which holds them as yesButton and
		// noButton.
		var yn = Row(ab.transform, -0.3f, true, "yesButton", "noButton");
		Label(yn, "Yes", "No");

		var ui = gw.gameUI = Add<GameUI>(t, "GameUI");
		// GameUI is deactivated explicitly. As a child of the game window it would otherwise
		// become active whenever the window does.
		ui.gameObject.SetActive(false);
		var u = ui.transform;
		ui.gameWindow = gw; ui.jigsaw = jig; ui.abandon = ab;
		// The pause and play buttons share one spot.
		ui.pauseButton = Spr(u, "pauseButton", W - 0.5f, H - 0.5f);
		ui.playButton = Spr(u, "playButton", W - 0.5f, H - 0.5f);
		// At the z of the other game buttons, behind the pause fade (z -2.5): no part of the pause menu.
		ui.infoButton = Spr(u, "infoButton", W - 1.3f, H - 0.5f);
		ui.helpersButton = Spr(u, "helpersButton", W - 0.5f, -H + 0.5f);
		// Three empty anchors hold the bottom, top and right parts of the new-game controls.
		var ng = ui.newGameUI = Base(u, "newGameUI");
		ui.newGameBottomSide = Go(ng.transform, "bottom").transform;
		ui.newGameTopSide = Go(ng.transform, "top").transform;
		ui.newGameRightSide = Go(ng.transform, "right").transform;
		b = Row(ui.newGameBottomSide, -H + 0.6f, true, "cameraButton", "nextShapeButton", "startGameButton", "nextImageButton");
		ui.cameraButton = b[0]; ui.nextShapeButton = b[1]; ui.startGameButton = b[2]; ui.nextImageButton = b[3];
		Label(b, "Photo", "Next shape", "Start", "Next image");
		ui.exitNewButton = Spr(ui.newGameTopSide, "exitNewButton", -W + 0.5f, H - 0.5f);
		ui.newGamePiecesCount = Txt(ui.newGameTopSide, "newGamePiecesCount", 0, H - 0.5f);
		// The pause menu, the music player and the abandon question sit before the pause fade (z -2.5).
		ui.pauseMenu = Base(u, "pauseMenu", 0, 0, -2.5f);
		b = Row(ui.pauseMenu.transform, 0, true, "menuButton", "restartButton", "removeButton");
		ui.menuButton = b[0]; ui.restartButton = b[1]; ui.removeButton = b[2];
		Label(b, "Menu", "Restart", "Abandon");
		ui.soundButton = Tog(ui.pauseMenu.transform, "soundButton", 0, -1.2f);
		ui.helper = Base(u, "helper", 0, -2, 1);
		var hb = new[] { "autorotateAllButton", "autorotateButton", "edgesButton", "magnetButton", "maskButton", "previewButton", "mysteryButton", "lockButton" }
			.Select((n, i) => Tog(ui.helper.transform, n, (i - 3.5f) * 0.9f, -H + 0.5f)).ToArray();
		ui.autorotateAllButton = hb[0]; ui.autorotateButton = hb[1]; ui.edgesButton = hb[2]; ui.magnetButton = hb[3];
		ui.maskButton = hb[4]; ui.previewButton = hb[5]; ui.mysteryButton = hb[6]; ui.lockButton = hb[7];
		ui.zoomRuller = Base(u, "zoomRuller", -W + 0.5f, 0);
		Spr(ui.zoomRuller.transform, "ruller", 0, 0, 16, 260, false, 0.01f);
		ui.zoomControl = Spr(ui.zoomRuller.transform, "zoomControl", 0, 0, 48, 48);

		// One timer object is shared by the Jigsaw and GameUI.
		var tm = jig.timer = ui.timer = Add<JigsawTimer>(u, "JigsawTimer", 0, H - 0.3f);
		tm.timer = Base(tm.transform, "timer");
		Spr(tm.timer.transform, "background", 0, 0, 260, 50, false, 0.01f);
		tm.text = Txt(tm.timer.transform, "text", -0.6f, 0);
		tm.piecesText = Txt(tm.timer.transform, "piecesText", 0.6f, 0);

		// The MusicPlayer sits under a "music" object at z -2.5 and is held by both GameRefs and
		// GameUI.
		var mp = gr.musicPlayer = ui.musicPlayer = Add<MusicPlayer>(Go(u, "music", 0, 0, -2.5f).transform, "MusicPlayer");
		b = Row(mp.transform, H - 1.3f, true, "prevButton", "playButton", "pauseButton", "nextButton", "getMoreMusicButton");
		mp.prevButton = b[0]; mp.playButton = b[1]; mp.pauseButton = b[2]; mp.nextButton = b[3]; mp.getMoreMusicButton = b[4];
		mp.titleText = Txt(mp.transform, "titleText", 0, H - 0.7f);
		// This GKMusic has no audio path, unlike the preview and endgame music.
		mp.music = Music(music, "music", null);

		ui.horizontalPanel = Panel(t, "horizontalPanel", jig, false);
		ui.verticalPanel = Panel(t, "verticalPanel", jig, true);
		// Each panel refers to the other as its opposite.
		ui.horizontalPanel.oppositePanel = ui.verticalPanel;
		ui.verticalPanel.oppositePanel = ui.horizontalPanel;

		var ge = gw.gameEnd = Add<GameEnd>(Go(t, "end", 0, 0, -1).transform, "GameEnd");
		var e = ge.transform;
		ge.abandon = ab; ge.yesButton = yn[0]; ge.noButton = yn[1];
		ge.buttons = Base(e, "buttons");
		// A collider covering the full screen, 2W by 2H, with no depth. Its centre is 0.05 behind
		// the buttons.
		var bc = ge.buttons.gameObject.AddComponent<BoxCollider>();
		bc.size = new Vector3(2 * W, 2 * H, 0);
		bc.center = new Vector3(0, 0, 0.05f);
		// The share buttons, which GameEnd.Show hides, in a row of their own so the others stay on screen.
		b = Row(ge.buttons.transform, -H + 0.6f, true, "menuButton", "replayButton", "gridButton", "abandonButton", "saveButton");
		ge.menuButton = b[0]; ge.replayButton = b[1]; ge.gridButton = b[2]; ge.abandonButton = b[3]; ge.saveButton = b[4];
		// Share buttons, 1.6 units above the other row.
		b = Row(ge.buttons.transform, -H + 2.2f, true, "facebookButton", "twitterButton", "emailButton");
		ge.facebookButton = b[0]; ge.twitterButton = b[1]; ge.emailButton = b[2];
		// A non-button row of 48 by 48 icons, 0.7 apart, between the two button rows.
		b = Row(ge.buttons.transform, -H + 1.4f, false, "iconARA", "iconAR", "iconE", "iconM", "iconP");
		ge.iconARA = b[0]; ge.iconAR = b[1]; ge.iconE = b[2]; ge.iconM = b[3]; ge.iconP = b[4];
		// Stats in a column at x = -2, stepping down by 0.4 units.
		ge.yourTime = Txt(ge.buttons.transform, "yourTime", -2, 0.6f);
		ge.dateFinished = Txt(ge.buttons.transform, "dateFinished", -2, 0.2f);
		ge.pieces = Txt(ge.buttons.transform, "pieces", -2, -0.2f);
		ge.avgSpeed = Txt(ge.buttons.transform, "avgSpeed", -2, -0.6f);
		ge.stamp = Base(e, "stamp", 0, 1.8f);
		Spr(ge.stamp.transform, "image", 0, 0, 300, 100, false);
		// A full-screen sprite 0.1 in front of the end screen's origin.
		ge.flashlight = Spr(e, "flashlight", 0, 0, (int)(200 * W), (int)(200 * H), false, -0.1f);
		ge.nextPuzzle = Spr(Go(e, "next", W - 1.5f, H - 1.5f).transform, "nextPuzzle", 0, 0, 180, 140);
		ge.stampScaleCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		// Alerts, chat, GameRefs and its templates
		t = aw.transform;
		// Both background fields share one material.
		aw.background = aw.background2x = Mat();
		aw.window = Base(t, "window");
		// The alert window and the progress display start inactive, even once AlertWindow itself
		// is activated.
		aw.window.gameObject.SetActive(false);
		aw.title = Txt(aw.window.transform, "title", 0, 1);
		aw.message = Txt(aw.window.transform, "message", 0, 0, "", false, 6);
		aw.buttons = Base(aw.window.transform, "buttons", 0, -1);
		aw.leftButton = Spr(aw.buttons.transform, "leftButton", -0.8f, 0, 140, 50);
		aw.rightButton = Spr(aw.buttons.transform, "rightButton", 0.8f, 0, 140, 50);
		aw.leftButtonText = Txt(aw.leftButton.transform, "text", 0, 0);
		aw.rightButtonText = Txt(aw.rightButton.transform, "text", 0, 0);
		aw.progress = Base(t, "progress");
		aw.progress.gameObject.SetActive(false);
		aw.progressText = Txt(aw.progress.transform, "progressText", 0, -0.6f);
		// Three dots 0.7 apart, at -0.7, 0 and 0.7.
		b = Row(aw.progress.transform, 0, false, "dotl", "dotc", "dotr");
		aw.dotl = b[0]; aw.dotc = b[1]; aw.dotr = b[2];
		aw.appearCurve = aw.disappearCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		ic.skin = ScriptableObject.CreateInstance<GUISkin>();

		t = gr.transform;
		gr.collectionWindow = cw; gr.shapeSelectWindow = ss; gr.gameWindow = gw; gr.bundlesWindow = bw; gr.bundleWindow = bu;
		gr.background = bg;
		gr.collectionMoreButton = gr.progressImage = gr.shapeDefaultImage = gr.mainCoverMaskPortrait = white;
		gr.AlphaBlendedShader = Shader.Find("GameKit/Alpha Blended");
		gr.progress = gr.infoBack1024 = gr.infoBack2048 = Mat();
		gr.mainCoverMaterial = Mat("GameKit/Main Cover");
		// The info box sits under an object at z -5 and starts inactive.
		var ib = Go(Go(t, "info", 0, 0, -5).transform, "infoBox");
		ib.SetActive(false);
		gr.infoBox = ib.transform;
		gr.infoText = Txt(ib.transform, "infoText", 0, 0, "", false, 8);
		t = Go(t, "templates").transform;
		// The templates holder is inactive, so nothing under it is drawn or reached by Awake.
		t.gameObject.SetActive(false);
		gr.horizontalSwipeBox = Go(t, "horizontalSwipeBox");
		Swipe(gr.horizontalSwipeBox.transform, "swipebox", 0, 0, 2 * W, 2.4f);
		gr.categoryLabel = Txt(t, "categoryLabel", 0, 0);
		gr.bundleCover = Spr(t, "bundleCover", 0, 0, 175, 206, false);
		gr.collectionCover = Spr(t, "collectionCover", 0, 0, 175, 199, false);
		gr.collectionPreviewCover = Spr(t, "collectionPreviewCover", 0, 0, 175, 135, false);
		gr.mainCoverBack = Spr(t, "mainCoverBack", 0, 0, 500, 380, false);
		gr.mainCoverFront = Spr(t, "mainCoverFront", 0, 0, 500, 380, false);
		gr.mainCoverPortraitBack = Spr(t, "mainCoverPortraitBack", 0, 0, 290, 390, false);
		gr.mainCoverPortraitFront = Spr(t, "mainCoverPortraitFront", 0, 0, 290, 390, false);
		gr.mainCoverLabelBg = Spr(t, "mainCoverLabelBg", 0, 0, 200, 40, false);
		gr.mainCoverProgressLabel = Txt(t, "mainCoverProgressLabel", 0, 0).gameObject;
		gr.mainCoverCompletedLabel = Txt(t, "mainCoverCompletedLabel", 0, 0).gameObject;
		// The date text is a child of the completed label, 0.3 units below it.
		Txt(gr.mainCoverCompletedLabel.transform, "date", 0, -0.3f);

		// Roots are activated in the order they were added: GameRefs, Main, AlertWindow, IrcChat,
		// background, MainWindow, Music.
		foreach (var g in shown) g.SetActive(true);
	}

	static Camera Cam(string n, bool ortho, int mask, float depth) {
		var c = new GameObject(n).AddComponent<Camera>();
		c.orthographic = ortho;
		c.cullingMask = mask;
		c.depth = depth;
		// The orthographic camera sits on layer 0 and the other camera on the piece layer. Both
		// stand at z -10, behind every object made here.
		c.gameObject.layer = ortho ? 0 : Jigsaw.PIECE_LAYER;
		c.transform.position = new Vector3(0, 0, -10);
		return c;
	}

	static Material Mat(string shader = "GameKit/Alpha Blended") {
		// Each call returns a new material whose shader is looked up by name and whose texture is
		// white.
		return new Material(Shader.Find(shader)) { mainTexture = white };
	}

	// A new object under p (a root one starts inactive), on p's layer, at the given local position.
	static GameObject Go(Transform p, string n, float x = 0, float y = 0, float z = 0) {
		var g = new GameObject(n);
		// A root gets the default layer 0. A child takes its parent's layer.
		if (p == null) g.SetActive(false);
		else {
			g.layer = p.gameObject.layer;
			g.transform.parent = p;
		}
		// The position is set after parenting, so it is local to p. Setting the parent later would
		// keep the world position instead.
		g.transform.localPosition = new Vector3(x, y, z);
		return g;
	}

	static T Add<T>(Transform p, string n, float x = 0, float y = 0, float z = 0) where T : Component {
		return Go(p, n, x, y, z).AddComponent<T>();
	}

	static GKBase Base(Transform p, string n, float x = 0, float y = 0, float z = 0) {
		return Add<GKBase>(p, n, x, y, z);
	}

	/// <summary>
	/// Windows are inactive roots. The show flag only adds them to the activation list.
	/// </summary>
	static T Win<T>(string n, bool show = false, float z = 0) where T : Component {
		var g = Go(null, n, 0, 0, z);
		if (show) shown.Add(g);
		return g.AddComponent<T>();
	}

	// A blank sprite of w x h pixels; a button gets a BoxCollider sized to it.
	static GKObject Spr(Transform p, string n, float x, float y, int w = 64, int h = 64, bool button = true, float z = 0, Material m = null) {
		// The object is created on the parent's layer, so it is drawn and hit-tested by the camera
		// that sees that layer.
		var o = GameKit.CreateObject(p, n, p.gameObject.layer);
		o.transform.localPosition = new Vector3(x, y, z);
		if (button) {
			o.info.button = true;
			o.gameObject.AddComponent<BoxCollider>();
		}
		// The shared mat is used unless a material is passed in.
		return o.CreateSprite(m ?? mat, w, h);
	}

	static GKObject[] Row(Transform p, float y, bool button, params string[] names) {
		// x = (i - (n - 1) / 2) * spacing, with float division. Five buttons sit at -3.2, -1.6, 0,
		// 1.6 and 3.2, and two at -0.8 and 0.8. Buttons are 140 by 60 and 1.6 apart. Other items
		// are 48 by 48 and 0.7 apart.
		return names.Select((n, i) => Spr(p, n, (i - (names.Length - 1) / 2f) * (button ? 1.6f : 0.7f), y, button ? 140 : 48, button ? 60 : 48, button)).ToArray();
	}

	static void Label(GKObject[] buttons, params string[] texts) {
		// Texts are matched to buttons by index, so texts must not outnumber buttons. Buttons past
		// the last text stay unlabeled.
		for (int i = 0; i < texts.Length; i++) Txt(buttons[i].transform, "label", 0, 0, texts[i]);
	}

	static GKText Txt(Transform p, string n, float x, float y, string s = "", bool button = false, float wrap = 0) {
		var t = GameKit.CreateText(p, n, p.gameObject.layer);
		// The array has one slot per resolution, but only slot res is filled, and
		// SetResolution(res) applies that slot. A wrap of 0 is passed as maxWidth.
		t.info = new GKTextInfo { button = button, resolutions = new GKTextResolutionsInfo[GKResolutionManager.resolutions.Length] };
		t.info.resolutions[res] = new GKTextResolutionsInfo { font = font, position = new Vector2(x, y), maxWidth = wrap };
		if (button) t.gameObject.AddComponent<BoxCollider>();
		t.text = s;
		t.SetResolution(res);
		return t;
	}

	static GKButton Tog(Transform p, string n, float x, float y) {
		var o = Spr(p, n, x, y);
		var b = o.gameObject.AddComponent<GKButton>();
		b.button = o;
		b.toggle = true;
		// The off and on sprites are children 0.01 in front of the button, with off at index 0 and
		// on at index 1.
		b.toggleStates = new[] { Spr(o.transform, "off", 0, 0, 48, 48, false, -0.01f), Spr(o.transform, "on", 0, 0, 48, 48, false, -0.01f) };
		return b;
	}

	static GKSwipeBox Swipe(Transform p, string n, float x, float y, float w, float h, bool upDown = false, int layer = -1) {
		var g = Go(p, n);
		// The default of -1 keeps the parent's layer, which Go copied. Only Panel passes an
		// explicit layer.
		if (layer >= 0) g.layer = layer;
		var s = g.AddComponent<GKSwipeBox>();
		s.swipeSide = upDown ? GKSwipeBox.SwipeSide.upDown : GKSwipeBox.SwipeSide.leftRight;
		s.info = new GKBoxInfo { resolutions = new GKBoxResolutionInfo[GKResolutionManager.resolutions.Length] };
		s.info.resolutions[res] = new GKBoxResolutionInfo { position = new Vector2(x, y), size = new Vector2(w, h) };
		s.SetResolution(res);
		return s;
	}

	// The piece tray: the panel moves, its swipebox (UI layer) scrolls the pieces, and a "blocker"
	// on the piece layer keeps board touches off the tray. Pieces start 1 unit from the arrow.
	static JigsawPanel Panel(Transform p, string n, Jigsaw j, bool vertical) {
		var jp = Add<JigsawPanel>(p, n);
		jp.jigsaw = j;
		jp.panelType = vertical ? Jigsaw.PanelType.Vertical : Jigsaw.PanelType.Horizontal;
		var t = (jp.panel = Base(jp.transform, "panel")).transform;
		jp.arrowButton = Spr(t, "arrowButton", vertical ? 0 : 0.4f, vertical ? -0.4f : 0);
		jp.switchButton = Spr(t, "switchButton", vertical ? 0.8f : 0.4f, vertical ? -0.4f : 0.8f);
		// In a horizontal panel the boxes start at x -3.2 with the collider offset -2.55. In a
		// vertical panel they start at y 3.75 with the offset 1.5.
		Vector2 pos = vertical ? new Vector2(0, 3.75f) : new Vector2(-3.2f, 0), off = vertical ? new Vector2(0, 1.5f) : new Vector2(-2.55f, 0);
		Vector2 size = vertical ? new Vector2(1, 9.5f) : new Vector2(9.5f, 1);
		for (int i = 0; i < 2; i++) {
			// Pass 0 builds the swipebox on layer 0. Pass 1 builds the blocker on the piece layer.
			// They sit 0.01 and 0.02 behind the panel.
			var s = Swipe(t, i == 0 ? "swipebox" : "blocker", pos.x, pos.y, size.x, size.y, vertical, i == 0 ? 0 : Jigsaw.PIECE_LAYER);
			s.transform.localPosition += new Vector3(0, 0, 0.01f * (i + 1));
			((BoxCollider)s.collider).center = off;
			// A horizontal box moves between pos (-3.2, 0) and 0. A vertical box moves between 0
			// and pos (0, 3.75).
			s.minimumPosition = vertical ? Vector3.zero : (Vector3)pos;
			s.maximumPosition = vertical ? (Vector3)pos : Vector3.zero;
			if (i == 0) jp.swipebox = s;
			else jp.blocker = s;
		}
		return jp;
	}

	static GKMusic Music(GameObject holder, string n, string path) {
		var m = Add<GKMusic>(holder.transform, n);
		m.audioPath = path;
		return m;
	}

	// ---- loop and commands ----

	static void Run() {
		// The reader is a background thread, so it does not keep the process alive once the main
		// loop ends.
		new Thread(() => {
			string l;
			while ((l = Console.ReadLine()) != null) lines.Enqueue(l);
			eof = true;
		}) { IsBackground = true }.Start();
		var clock = Stopwatch.StartNew();
		for (long n = 1; !EngineHost.QuitRequested; n++) {
			// Command lines are consumed until one of them queues a step. eof is read before
			// TryDequeue because the reader queues its last line before setting eof. If eof were
			// read after a failed dequeue, a final line could be lost.
			while (steps.Count == 0) {
				bool end = eof;
				string l;
				// Positions are resolved while the line is read. That happens only once every
				// earlier step has run, so the scene is in its settled state.
				if (lines.TryDequeue(out l)) {
					if (!Command(l.Trim())) return;
				}
				else if (end) return;
				else break;
			}
			// At most one step runs per frame. A tap is therefore spread over five frames: down,
			// three empty frames, then up.
			if (steps.Count > 0) steps.Dequeue()();
			EngineHost.Frame();
			// Frame n is due at n*1000/60 ms. At n=60 that is 1000 ms, so an elapsed time of 990
			// ms means a 10 ms sleep. When the loop is behind, frames run without sleeping until
			// it is ahead again.
			long ahead = n * 1000 / 60 - clock.ElapsedMilliseconds;
			if (ahead > 0) Thread.Sleep((int)ahead);
		}
	}

	static bool Command(string l) {
		// Words are split on spaces. Blank lines and lines starting with # are ignored.
		var a = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		if (a.Length == 0 || a[0].StartsWith("#")) return true;
		try {
			switch (a[0]) {
				// quit is the only command that stops the loop.
				case "quit": return false;
				case "tap": {
					// Touches use finger 0.
					var p = P(a[1]);
					steps.Enqueue(() => EngineHost.TouchDown(0, p));
					Wait(3);
					steps.Enqueue(() => EngineHost.TouchUp(0, p));
					break;
				}
				case "drag": {
					Vector2 p = P(a[1]), q = P(a[2]);
					// The default of 0.3 s gives 18 frames. Move i goes to fraction i/k of the
					// way, so the last move lands on q before the touch is released.
					int k = Frames(a.Length > 3 ? a[3] : "0.3");
					steps.Enqueue(() => EngineHost.TouchDown(0, p));
					for (int i = 1; i <= k; i++) {
						var r = Vector2.Lerp(p, q, (float)i / k);
						steps.Enqueue(() => EngineHost.TouchMove(0, r));
					}
					steps.Enqueue(() => EngineHost.TouchUp(0, q));
					break;
				}
				case "down":
				case "move":
				case "up": {
					// The finger id comes first, then the point, so several fingers can be
					// scripted.
					int f = int.Parse(a[1]);
					var p = P(a[2]);
					steps.Enqueue(a[0] == "down" ? (Action)(() => EngineHost.TouchDown(f, p)) : a[0] == "move" ? () => EngineHost.TouchMove(f, p) : (Action)(() => EngineHost.TouchUp(f, p)));
					break;
				}
				case "key": {
					// Key names are matched regardless of case, so "escape" gives KeyCode.Escape.
					// One empty frame follows the key.
					var k = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
					steps.Enqueue(() => EngineHost.KeyPress(k));
					Wait(1);
					break;
				}
				case "type": {
					// The line is already trimmed and starts with "type", so the text keeps its
					// inner spaces.
					var s = l.Substring(4).TrimStart();
					steps.Enqueue(() => EngineHost.TypeText(s));
					break;
				}
				case "wait": Wait(Frames(a[1])); break;
				case "pause": steps.Enqueue(() => EngineHost.ApplicationPause(true)); break;
				case "resume": steps.Enqueue(() => EngineHost.ApplicationPause(false)); break;
				// The listing is printed as soon as the line is read, not as a queued step.
				case "screen": List(); break;
				default: Console.WriteLine("player: unknown command: " + l); break;
			}
		}
		catch (Exception e) {
			// Parse errors, missing arguments and objects that cannot be found are reported here,
			// and the loop continues.
			Console.WriteLine("player: " + l + ": " + e.Message);
		}
		return true;
	}

	static int Frames(string seconds) {
		// Seconds are read with the invariant culture and converted at 60 frames a second, with at
		// least one frame. "0.3" gives 18 and "0.001" gives 1.
		return Math.Max(1, (int)Math.Round(float.Parse(seconds, inv) * 60));
	}

	static void Wait(int frames) {
		// Each empty action takes up one frame.
		for (int i = 0; i < frames; i++) steps.Enqueue(() => { });
	}

	// "x,y" in screen pixels (from the bottom left), or the centre of an active object given by path.
	static Vector2 P(string target) {
		var c = target.Split(',');
		float x, y;
		// Both parts must parse as numbers. Anything else is treated as a path.
		if (c.Length == 2 && float.TryParse(c[0], NumberStyles.Float, inv, out x) && float.TryParse(c[1], NumberStyles.Float, inv, out y)) return new Vector2(x, y);
		// Paths are full names from the root, such as "MainWindow/newPuzzleButton". If several
		// objects share a path, the first one the search returns is used.
		var t = Object.FindObjectsOfType(typeof(Transform)).Cast<Transform>().FirstOrDefault(o => PathOf(o) == target);
		if (t == null) throw new Exception("no active object " + target);
		// The collider is accepted as a fallback, so an object without a mesh can still be
		// targeted.
		var r = ScreenRect(t, true);
		if (r == null) throw new Exception(target + " has no renderer or collider");
		return new Vector2(r.Value.x + r.Value.width / 2, r.Value.y + r.Value.height / 2);
	}

	static string PathOf(Transform t) {
		return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
	}

	// The screen rectangle of an object's mesh (or, if asked, its BoxCollider) through the camera
	// that draws its layer.
	static Rect? ScreenRect(Transform t, bool collider) {
		// The object is measured by the first camera whose culling mask contains its layer. Layer
		// 0 maps to Camera2D and the piece layer to JigsawCamera.
		var cam = Camera.allCameras.FirstOrDefault(c => (c.cullingMask & 1 << t.gameObject.layer) != 0);
		var r = t.GetComponent<Renderer>();
		var f = t.GetComponent<MeshFilter>();
		var bc = t.GetComponent<BoxCollider>();
		Bounds b;
		if (cam == null) return null;
		// The mesh is preferred when it is enabled and has vertices. Both the mesh bounds and the
		// collider bounds are in local space.
		if (r != null && r.enabled && f != null && f.sharedMesh != null && f.sharedMesh.vertexCount > 0) b = f.sharedMesh.bounds;
		else if (collider && bc != null) b = new Bounds(bc.center, bc.size);
		else return null;
		Vector3 min = Vector3.one * float.MaxValue, max = -min;
		for (int i = 0; i < 8; i++) {
			var e = b.extents;
			// Bits 0, 1 and 2 of i choose the sign on x, y and z. i=5 is the corner (+x, -y, +z).
			// All 8 corners go through TransformPoint and then to the screen.
			var s = cam.WorldToScreenPoint(t.TransformPoint(b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
			min = Vector3.Min(min, s);
			max = Vector3.Max(max, s);
		}
		// Depth is dropped, leaving the screen box that encloses the 8 corners.
		return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
	}

	// One line per visible object: path, [x,y wxh] from the bottom left, opacity, and a GKText's text.
	static void List() {
		foreach (Transform t in Object.FindObjectsOfType(typeof(Transform))) {
			var v = ScreenRect(t, false);
			// Only objects with a mesh that overlaps the screen are listed. A non-null rectangle
			// here means a MeshFilter with a mesh exists, which the next line relies on.
			if (v == null || v.Value.xMax < 0 || v.Value.yMax < 0 || v.Value.xMin > Screen.width || v.Value.yMin > Screen.height) continue;
			// Opacity comes from the first vertex colour when the mesh has colours, so an alpha of
			// 128 prints as 0.5. Otherwise it is the GKBase's opacity times alpha, and otherwise
			// 1.
			var c = t.GetComponent<MeshFilter>().sharedMesh.colors32;
			var g = t.GetComponent<GKBase>();
			var x = g as GKText;
			Console.WriteLine(string.Format(inv, "{0} [{1:0},{2:0} {3:0}x{4:0}] a={5:0.##}{6}", PathOf(t), v.Value.x, v.Value.y, v.Value.width, v.Value.height,
				c.Length > 0 ? c[0].a / 255f : g != null ? g.opacity * g.alpha : 1, x != null ? " \"" + x.text + "\"" : ""));
		}
		// IMGUI's lines follow the object lines, and output is flushed so a reader on stdout gets
		// the listing at once.
		foreach (var s in IMGUI.ScreenLines()) Console.WriteLine(s);
		Console.Out.Flush();
	}
}
