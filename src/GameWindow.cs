/*
 * Runs the puzzle screen: Enter reads a saved game and a new-game or restart marker from the
 * window argument, then Load resolves image, shape and info-text paths and starts a coroutine that
 * downloads the shape bundle (LoadShape) before the picture texture (LoadImage). DoneLoading or
 * the play button then hands the jigsaw either a fresh preview or the saved progress. NextImage,
 * NextShape and Restart rebuild the puzzle in place, and Exit frees the texture, bundle and
 * atlases and writes play statistics to PlayerPrefs. The loaded bundle in maskAsset, the analytics
 * dictionary and the static paths are shared by these steps, so a shape must be loaded before the
 * jigsaw is entered or rebuilt.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

/// <summary>
/// This window is used for the Game state of the application.
/// It handles showing the UI and creating the puzzle itself.
/// </summary>
public class GameWindow : GKWindow
{
	/// <summary>
	/// Set in Awake to the last GameWindow that woke.
	/// </summary>
	public static GameWindow instance;
	/// <summary>
	/// Analytics fields built by Load, extended with "pieces" by LoadShape and sent again by
	/// Restart.
	/// </summary>
	public static Dictionary<string, string> checkpointDict;
	/// <summary>
	/// Contents of the picture's .txt file, or null when the file is missing; set by Load and
	/// NextImage.
	/// </summary>
	public static string infoText;
	public static string imagePath;
	
	/// <summary>
	/// Main window, to which the game should return when it's done.
	/// </summary>
	public MainWindow mainWindow;
	/// <summary>
	/// Jigsaw component, which handles game logic.
	/// </summary>
	public Jigsaw jigsaw;
	/// <summary>
	/// UI object.
	/// </summary>
	public GameUI gameUI;
	/// <summary>
	/// Panel shown by the win callback with the time, best time and finish moment.
	/// </summary>
	public GameEnd gameEnd;
	public GameTips gameTips;
	
	/// <summary>
	/// Loading screen object, which holds loading progress bar.
	/// </summary>
	public GKBase loading;
	/// <summary>
	/// Holds the progress bar and percent text; faded out when the play button takes over.
	/// </summary>
	public GKBase loadingProgressWrapper;
	/// <summary>
	/// Renderer whose shared material offset SetProgress slides to draw the bar.
	/// </summary>
	public GKBase loadingProgress;
	/// <summary>
	/// Optional; when set, loading stops at a play button instead of entering the game at once.
	/// </summary>
	public GKBase loadingPlayButton;
	public GKText loadingText;
	/// <summary>
	/// Smaller loading overlay used while NextImage or NextShape swap content during play.
	/// </summary>
	public GKBase secondLoading;
	public GKBase secondLoadingProgress;
	/// <summary>
	/// Taken from argument slot 0 in Enter; its indices and collection ids decide every path
	/// loaded.
	/// </summary>
	[NonSerialized]
	public SavedGame savedGame;
	[NonSerialized]
	public bool isNewGame;
	
	/// <summary>
	/// Collections of the current picture and shape, kept so NextImage and the retina checks can
	/// rebuild paths.
	/// </summary>
	Collection imageCollection, maskCollection;
	/// <summary>
	/// Bundle holding the current shape; it owns jigsaw.mask, so it stays loaded until the next
	/// shape or Exit.
	/// </summary>
	AssetBundle maskAsset;
	
	/// <summary>
	/// Wires callbacks once per component; the play-button handler refuses to finish loading until
	/// both mask and image exist.
	/// </summary>
	void Awake()
	{
		instance = this;
		
		jigsaw.winCallback = delegate(int timeSpent, bool fast, DateTime finishedAt) {
			// Records are kept per picture and shape pair, e.g. image 2 index 5 with shape 3 index
			// 7 gives "best-time-2.5-3.7".
			string bestTimeKey = "best-time-" + savedGame.imageNid + "." + savedGame.imageIndex + "-" + savedGame.maskNid + "." + savedGame.maskIndex;
			int bestTime = PlayerPrefs.GetInt(bestTimeKey, 0);
			// A stored 0 means no record yet, so any time is saved; otherwise only a strictly
			// shorter time replaces it.
			if (bestTime == 0 || bestTime > timeSpent)
			{
				PlayerPrefs.SetInt(bestTimeKey, timeSpent);
				// On a first win bestTime is left at 0 for gameEnd.Show; when a record is beaten
				// the new time is passed.
				if (bestTime != 0) bestTime = timeSpent;
			}
			// A fast win starts the end music at once; otherwise it starts after Delay(2), tied to
			// the jigsaw as target.
			if (fast)
			{
				Main.instance.endgameMusic.Play();
			}
			else
			{
				this.Delay(2, delegate() {
					Main.instance.endgameMusic.Play();
				}).Target(jigsaw).Start();
			}
			gameEnd.Show(timeSpent, bestTime, finishedAt);
		};
		
		// The tap is ignored while the shape bundle or texture is still loading.
		if (loadingPlayButton != null) loadingPlayButton.onTap += delegate(GKBase b, int f, int t) {
			if (jigsaw.mask != null && jigsaw.image != null) DoneLoading();
		};
	}
	
	/// <summary>
	/// Argument slot 1 is read twice: as a bool for new games and as the string "restart" set by
	/// Restart.
	/// </summary>
	public override void Enter()
	{
		base.Enter();
		
		savedGame = argument.Get<SavedGame>(0);
		isNewGame = argument.Get<bool>(1);
		
		if (GameRefs.instance.background != null)
			GameRefs.instance.background.SetActive(false);
		
		gameEnd.gameObject.SetActive(false);
		loading.gameObject.SetActive(true);

		// Restarting image
		if (argument.Get<string>(1) == "restart")
		{
			// Clears the marker so a later Enter with this argument runs a normal load.
			argument.Set(1, null);
			// Marking it new means PlayButtonPressed will add the fresh saved game to the list.
			isNewGame = true;
			loading.gameObject.SetActive(false);
			
			jigsaw.touchManager.Init();
			gameUI.Enter();
			
			// Board input stays locked and the timer at 0 until the player presses play.
			Jigsaw.instance.touchManager.locked = true;
			Jigsaw.instance.timer.Init(0);
			
			gameUI.newGameUI.gameObject.SetActive(true);
			gameUI.newGameUI.UpdateOpacityRecursively(1);
			
			jigsaw.CreateImage(true, true, null, delegate {
				jigsaw.previewMask = true;
				GKTouchManager.EnableAllTouches();
			});
		}
		// Starting game
		else
		{
			argument.Set(1, null);
			Load();
		}
	}
	
	/// <summary>
	/// Frees in this order: jigsaw texture, references, then the bundle with Unload(true), which
	/// also destroys the mask objects loaded from it.
	/// </summary>
	public override void Exit ()
	{
		base.Exit ();
		
		gameUI.Exit();
		
		if (GameRefs.instance.background != null)
			GameRefs.instance.background.SetActive(true);
		
		Destroy(jigsaw.image);
		jigsaw.image = null;
		jigsaw.mask = null;
		jigsaw.Exit();
		maskAsset.Unload(true);
		Destroy(maskAsset);
		maskAsset = null;
		// Statistics are persisted and flushed with Save so they survive the app being killed
		// after leaving.
		GKResources.UnloadAtlasGroup ("game");
		
		PlayerPrefs.SetInt("today-pieces", GamePrefs.todayPieces);
		PlayerPrefs.SetInt("today-seconds", GamePrefs.todaySeconds);
		PlayerPrefs.SetInt("total-pieces", GamePrefs.totalPieces);
		PlayerPrefs.SetInt("total-seconds", GamePrefs.totalSeconds);
		PlayerPrefs.Save();
	}
	
	/// <summary>
	/// Resets the new-game panels to their start positions so the restart preview shows them in
	/// place.
	/// </summary>
	public void Restart ()
	{
		gameUI.newGameBottomSide.transform.localPosition = Vector3.zero;
		gameUI.newGameTopSide.transform.localPosition = Vector3.zero;
		gameUI.newGameRightSide.transform.localPosition = Vector3.zero;
		gameUI.newGamePiecesCount.opacity = 0f;
		
		AdsPlugins.Checkpoint("game restarted", checkpointDict);
		
		GKTouchManager.DisableAllTouches();
		Main.instance.endgameMusic.Stop();
		// Fade out
		GKObject fade = null;
		// The screen fades to opaque black over 0.4, the puzzle is rebuilt behind it, then the
		// same fade object fades back and is destroyed.
		CreateFade(ref fade, -8f, new Color32(0, 0, 0, 255))
		.OpacityTo(1f, 0.4f, 0f).From(0f).Activate.OnComplete(delegate {
			gameUI.Exit();
			jigsaw.Exit();
			gameEnd.gameObject.SetActive(false);
			
			// A fresh saved game with the same picture and shape replaces the current one; the
			// restart then goes through Enter() with the "restart" marker, and the start button
			// adds it to the saved games (PlayButtonPressed).
			SavedGame sg = new SavedGame(savedGame.imageNid, savedGame.imageIndex, savedGame.maskNid, savedGame.maskIndex, 0);
			sg.Create();
			
			argument = new Argument(sg, "restart");
			
			Enter();
			
			// Fade in
			fade.OpacityTo(0f, 0.4f, 0f).OnComplete(delegate {
				Destroy(fade);
			}).Start();
		}).Start();
	}
	
	/// <summary>
	/// Abandoning removes the saved game; leaving normally publishes scores instead.
	/// </summary>
	public void ExitGame (bool abandon = false)
	{
		Main.instance.endgameMusic.Stop();
		GameRefs.instance.musicPlayer.Hide();
		
		if (abandon)
		{
			SavedGames.Remove (savedGame);
		}
		else
		{
			GamePrefs.PublishScores();
		}
		
		SwitchTo (mainWindow, Switch.Fade);
	}
	
	/// <summary>
	/// Resolves all paths before the coroutine so the coroutine only handles the timed loading and
	/// progress.
	/// </summary>
	void Load ()
	{
		loading.UpdateOpacityRecursively(1);
		
		// Show tips
		if (gameTips != null) gameTips.Show();
		
		// The current image and stuff
		imageCollection = Main.collections[savedGame.imageNid];
		maskCollection = Main.collections[savedGame.maskNid];
		string imageBasePath = imageCollection.imagesPath + "/" + savedGame.imageIndex;
		string maskBasePath = maskCollection.imagesPath + "/" + savedGame.maskIndex;
		imagePath = imageBasePath + ".jpg";
		string maskPath = maskBasePath + ".unity3d";
		string infoTextPath = imageBasePath + ".txt";
		
		if (GKResolutionManager.isRetina)
		{
			if (GKBinding.FileExists(imageBasePath + "@2x.jpg"))
				imagePath = imageBasePath + "@2x.jpg";
			if (GKBinding.FileExists(maskBasePath + "@2x.unity3d"))
				maskPath = maskBasePath+"@2x.unity3d";
		}
		
		// Analytics
		checkpointDict = new Dictionary<string, string>()
		{
			{ "image", imageCollection.title },
			{ "imageIndex", System.Convert.ToString(savedGame.imageIndex) },
			{ "mask", maskCollection.title },
			{ "maskIndex", System.Convert.ToString(savedGame.maskIndex) },
			{ "deviceModel", SystemInfo.deviceModel },
		};

		// A null gameId means the puzzle has no stored progress yet; a new game is added to
		// SavedGames only when play is pressed.
		if (savedGame.gameId == null)
		{
			if (!isNewGame)
				SavedGames.Add (savedGame);
			AdsPlugins.Checkpoint("game started", checkpointDict);
		}
		else
		{
			AdsPlugins.Checkpoint("game resumed", checkpointDict);
		}
		
		// Reset first so a picture without a .txt file does not show the previous picture's text.
		infoText = null;
		if (GKBinding.FileExists(infoTextPath))
			infoText = GKBinding.ReadFile(infoTextPath);
		
		AdsPlugins.LoadFullscreen("game_start");
		
		StartCoroutine (Load (maskPath));
	}
	
	/// <summary>
	/// Progress runs 0, 0.1 after unloading, 0.1 to 0.6 while downloading, 0.8 to 0.9 for bump
	/// maps, then 1.
	/// </summary>
	IEnumerator Load (string maskPath)
	{
		// Hide next shape button for a picture with its own shape, show it otherwise
		bool ownShape = imageCollection != null && imageCollection.ShapeExists(savedGame.imageIndex - 1);
		gameUI.nextShapeButton.UpdateOpacityRecursively(ownShape ? 0 : 1);
		gameUI.nextShapeButton.gameObject.SetActive(!ownShape);
		
		// Lifts the new-game panel by 0.2 of Main.scale when the status bar is visible.
		gameUI.newGameUI.transform.localPosition = new Vector3(0, Main.statusBarVisible ? (Main.scale * 0.2f) : 0);
		gameUI.newGameBottomSide.transform.localPosition = Vector3.zero;
		gameUI.newGameTopSide.transform.localPosition = Vector3.zero;
		gameUI.newGameRightSide.transform.localPosition = Vector3.zero;
		gameUI.newGamePiecesCount.opacity = 0f;
		
		// Show loading screen
		loadingProgressWrapper.UpdateOpacityRecursively(1);
		loadingProgressWrapper.gameObject.SetActive(true);
		if (loadingPlayButton != null) loadingPlayButton.gameObject.SetActive(false);
		secondLoading.gameObject.SetActive(false);
		secondLoading.UpdateOpacityRecursively(0);
		
		SetProgress(0f);
		yield return new WaitForEndOfFrame ();
		
		// Unload all resources
		GKResources.UnloadAtlasGroup ("default");
		GKResources.UnloadAtlasPrefix ("resources/ui/default/");
		yield return Resources.UnloadUnusedAssets ();
		
		SetProgress(0.1f);
		yield return new WaitForEndOfFrame ();
		// Steps the nested coroutine by hand so its yields and progress updates run inside this
		// one, finishing the shape before the image starts.
		IEnumerator shapeLoading = LoadShape (maskPath);
		while (shapeLoading.MoveNext())
			yield return shapeLoading.Current;
		yield return new WaitForEndOfFrame ();
		
		LoadImage(imagePath, delegate {
			gameUI.Enter();
			
			if (loadingPlayButton != null)
			{
				GKTouchManager.EnableAllTouches();
				loadingProgressWrapper.OpacityTo(0f, 0.25f, 0f).IncludeChildren.Activate.Start();
				loadingPlayButton.OpacityTo(1f, 0.25f, 0f).Activate.Start();
			}
			else DoneLoading();
		});
	}
	
	/// <summary>
	/// Touches are off during the 0.4 fade and turned back on in its completion, after the
	/// fullscreen ad and info text.
	/// </summary>
	void DoneLoading ()
	{
		GKTouchManager.DisableAllTouches();
		
		// New games show a locked preview with the timer at 0; resumed games enter the stored
		// gameId unlocked and show buttons unless already finished.
		if (isNewGame)
		{
			Jigsaw.instance.touchManager.locked = true;
			Jigsaw.instance.timer.Init(0);
			
			gameUI.newGameUI.gameObject.SetActive(true);
			gameUI.newGameUI.UpdateOpacityRecursively(1);
			
			jigsaw.CreateImage(true, true, null, delegate {
				jigsaw.previewMask = true;
				GKTouchManager.EnableAllTouches();
			});
		}
		else
		{
			gameUI.newGameUI.gameObject.SetActive(false);
			
			Jigsaw.instance.touchManager.locked = false;
			jigsaw.Enter(savedGame.gameId, false);
			if (!jigsaw.finished) gameUI.ShowButtons();
		}
		
		loading.OpacityTo(0f, 0.4f, 0f).Activate.IncludeChildren.OnComplete(delegate {
			AdsPlugins.ShowFullscreen();
			GameMisc.ShowInfotext(infoText);
			GKTouchManager.EnableAllTouches();
		}).Start();
	}
	
	/// <summary>
	/// Caches the last percent in userData so the text is only rewritten when the rounded value
	/// changes, e.g. 0.123 and 0.118 both give 12%.
	/// </summary>
	void SetProgress(float progress)
	{
		int progressPercent = Mathf.RoundToInt(progress * 100);
		if (loadingText != null)
		{
			if (loadingText.userData == null || (int)loadingText.userData != progressPercent)
			{
				loadingText.userData = progressPercent;
				loadingText.text = progressPercent + "%";
			}
		}
		// The offset runs from 0.375 at progress 0 through 0 at 0.5 to -0.375 at 1, sliding the
		// progress texture across.
		loadingProgress.renderer.sharedMaterial.SetTextureOffset ("_ProgressTex", new Vector2(0.375f-progress*.75f, 0f));
		secondLoadingProgress.renderer.sharedMaterial.SetTextureOffset ("_ProgressTex", new Vector2(0.375f-progress*.75f, 0f));
	}
	
	/// <summary>
	/// Starts play from the preview: saves the game, enters the jigsaw and slides the panels off
	/// (bottom to -2 scale, top to +2, right to +1) while touches stay disabled until the zoom
	/// tween completes.
	/// </summary>
	public void PlayButtonPressed ()
	{
		isNewGame = false;
		SavedGames.Add (savedGame);
		
		jigsaw.Enter(savedGame.gameId, false);
		isNewGame = false;
		gameUI.ShowButtons();
		GKTouchManager.DisableAllTouches();
		
		jigsaw.touchManager.locked = true;
		gameUI.newGameBottomSide.Move(0.5f, 0f).ToY(Main.scale * -2f).Start();
		gameUI.newGameTopSide.Move(0.5f, 0f).ToY(Main.scale * 2f).Start();
		gameUI.newGameRightSide.Move(0.5f, 0f).ToX(Main.scale * 1f).Start();
		gameUI.newGameUI.OpacityTo(0f, 0.1f, 0.4f).IncludeChildren.Activate.Start();
		
		// Blends zoom from the current scale to the touch manager's target over 0.5, and the board
		// scroll from the preview offset to 0.
		Vector2 zoomTarget = jigsaw.touchManager.zoom.target;
		float scaleFrom = jigsaw.transform.localScale.x;
		GKTween.Value(0.5f, 0f).From(0f).To(1f).OnUpdate(delegate (float blend) {
			float zoom = ((zoomTarget.x - scaleFrom) * blend + scaleFrom);
			jigsaw.transform.localScale = new Vector3(zoom, zoom, 1f);
			jigsaw.touchManager.zoom.current = new Vector2(zoom, zoom);
			jigsaw.touchManager.zoom.SetTarget(zoomTarget);
			
			// The scroll is the preview offset scaled by (1 - blend), e.g. scale 1.2 at blend 0.5
			// gives (-1.28*0.5+0.6)*0.5 = -0.02, reaching 0 when the blend hits 1.
			jigsaw.touchManager.scrollBoard.current = new Vector2(0, (-1.28f*(jigsaw.transform.localScale.x-0.7f)+0.6f) * (1-blend));
			jigsaw.board.transform.localPosition = jigsaw.touchManager.scrollBoard.current;
			jigsaw.touchManager.scrollBoard.SetTarget(Vector2.zero);
		}).OnComplete(delegate {
			Jigsaw.instance.touchManager.locked = false;
			GKTouchManager.EnableAllTouches();
		}).Start();
	}
	
	/// <summary>
	/// Moves to the next picture during play; when that picture carries its own shape the shape is
	/// swapped as well before the texture loads.
	/// </summary>
	public void NextImage ()
	{
		if (Main.collections == null || Main.imageCollections == null || Main.imageCollections.Count == 0)
			return;

		GKTouchManager.DisableAllTouches();
		string maskPath = null;
		
		GamePrefs.NextImage();
		KeyValuePair<Collection, int> imi = GamePrefs.GetImageCollection();
		imageCollection = imi.Key;
		savedGame.imageIndex = imi.Value;
		savedGame.imageNid = imageCollection.id;
		// Wraps the index to 1-based, e.g. with 10 images a value of 10 gives 1 and 3 gives 4.
		savedGame.imageIndex = (savedGame.imageIndex % imageCollection.imagesCount) + 1;
		
		string imageBasePath = imageCollection.imagesPath + "/" + savedGame.imageIndex;
		imagePath = imageBasePath + ".jpg";
		string infoTextPath = imageBasePath + ".txt";
		
		if (GKResolutionManager.isRetina)
		{
			if (GKBinding.FileExists(imageBasePath + "@2x.jpg"))
				imagePath = imageBasePath + "@2x.jpg";
		}
		
		infoText = null;
		if (GKBinding.FileExists(infoTextPath))
			infoText = GKBinding.ReadFile(infoTextPath);
		gameUI.infoButton.gameObject.SetActive(infoText != null);

		// If there is a shape associated with this image...
		if (imageCollection.ShapeExists(savedGame.imageIndex - 1))
		{
			maskPath = imageBasePath + ".unity3d";
			maskCollection = imageCollection;
			savedGame.maskIndex = savedGame.imageIndex;
			savedGame.maskNid = savedGame.imageNid;
		}
		
		SetProgress(0);

		secondLoading.OpacityTo(1f, 0.25f, 0f).IncludeChildren.Activate.Start();
		
		// Function to execute when this shape is loaded
		Action loadImage = () => {
			// New image
			SetProgress(0.9f);
			
			// The texture is loaded only after any shape swap, so the rebuilt puzzle uses both new
			// assets.
			GKBinding.LoadTexture(imagePath, true, delegate(Texture2D img, int width, int height) {
				SetProgress(1f);
				GameMisc.ShowInfotext(infoText);
				
				jigsaw.image = img;
				jigsaw.imageWidth = width;
				jigsaw.imageHeight = height;
				secondLoading.OpacityTo(0f, 0.25f, 0f).IncludeChildren.Activate.Start();
				jigsaw.CreateImage(true, true, null, delegate {
					GKTouchManager.EnableAllTouches();
				});
			});
		};
		
		// If the new image has a new shape...
		if (maskPath != null)
		{
			// Show loading indicator
			gameUI.newGamePiecesCount.OpacityTo(0f, 0.5f, 0f).Start();
			gameUI.nextShapeButton.OpacityTo(0f, 0.4f, 0f).IncludeChildren.Activate.Start();
			// Hide the mask
			jigsaw.CreateImage(true, false, delegate(System.Action action) {
				// Load new shape here
				StartCoroutine(LoadShape(maskPath, action));
			}, delegate {
				// Load new image here
				loadImage();
			});
		}
		// No shape associated with the new image, load it here
		else
		{
			gameUI.nextShapeButton.OpacityTo(1f, 0.4f, 0f).Activate.Start();
			loadImage();
		}
	}
	
	/// <summary>
	/// Same flow as NextImage but only the shape changes, keeping the current texture.
	/// </summary>
	public void NextShape ()
	{
		if (Main.collections == null || Main.shapeCollections == null || Main.shapeCollections.Count == 0)
			return;
		GKTouchManager.DisableAllTouches();

		GamePrefs.NextShape();
		KeyValuePair<Collection, int> imi = GamePrefs.GetShapeCollection();
		maskCollection = imi.Key;
		savedGame.maskIndex = imi.Value;
		savedGame.maskNid = maskCollection.id;
		// Same 1-based wrap as for images, over the shape collection's count.
		savedGame.maskIndex = (savedGame.maskIndex % maskCollection.imagesCount) + 1;
		
		string maskBasePath = maskCollection.imagesPath + "/" + savedGame.maskIndex;
		string maskPath = maskBasePath + ".unity3d";
		
		if (GKResolutionManager.isRetina)
		{
			if (GKBinding.FileExists(maskBasePath + "@2x.unity3d"))
				maskPath = maskBasePath+"@2x.unity3d";
		}
		
		SetProgress(0);
		
		secondLoading.OpacityTo(1f, 0.25f, 0f).IncludeChildren.Activate.Start();
		gameUI.newGamePiecesCount.OpacityTo(0f, 0.5f, 0f).Start();
		
		jigsaw.CreateImage(true, false, delegate(System.Action action) {
			StartCoroutine(LoadShape(maskPath, action));
		}, delegate {
			secondLoading.OpacityTo(0f, 0.25f, 0f).IncludeChildren.Activate.Start();
			GKTouchManager.EnableAllTouches();
		});
	}
	
	/// <summary>
	/// Assigns the texture and its size to the jigsaw and shows the info text before calling
	/// onComplete.
	/// </summary>
	void LoadImage (string imagePath, Action onComplete = null)
	{
		GKBinding.LoadTexture(imagePath, true, delegate(Texture2D img, int width, int height) {
			GameMisc.ShowInfotext(infoText);
			jigsaw.image = img;
			jigsaw.imageWidth = width;
			jigsaw.imageHeight = height;
			if (onComplete != null) onComplete();
		});
	}
	
	IEnumerator LoadShape(string maskPath, Action onComplete = null)
	{
		// Destroy mask
		if (maskAsset != null)
		{
			maskAsset.Unload(true);
			Destroy(maskAsset);
			maskAsset = null;
		}

		WWW www = WWW.LoadFromCacheOrDownload((Application.platform == RuntimePlatform.Android &&
			maskPath.StartsWith(Application.streamingAssetsPath) ? string.Empty : "file://") +
		                                      GKResources.EscapePath(maskPath), (savedGame.maskNid * 100) + savedGame.maskIndex);
		www.threadPriority = ThreadPriority.High;
		while (!www.isDone)
		{
			SetProgress(0.1f + www.progress * 0.5f);
			yield return new WaitForEndOfFrame();
		}
		
		maskAsset = www.assetBundle;
		
		jigsaw.mask = maskAsset.Load("data", typeof(JigsawMask)) as JigsawMask;
		gameUI.newGamePiecesCount.text = jigsaw.mask.pieces.Length + " pieces";
		
		SetProgress(0.8f);

		checkpointDict["pieces"] = jigsaw.mask.pieces.Length.ToString();
		
		// Creates an empty slot per atlas texture when the bundle has no bump maps, so indices
		// line up with atlasTextures.
		if (jigsaw.mask.bumpmapTextures == null || jigsaw.mask.bumpmapTextures.Length == 0)
			jigsaw.mask.bumpmapTextures = new Texture2D[jigsaw.mask.atlasTextures.Length];
		// Bump maps are only loaded above Normal quality, one per frame, for slots that are empty
		// and exist in the bundle.
		if (GKResolutionManager.quality != GKResolutionManager.Quality.Normal)	// Load bump maps
		{
			for (int i = 0; i < jigsaw.mask.bumpmapTextures.Length; i++)
			{
				if (jigsaw.mask.bumpmapTextures[i] == null && maskAsset.Contains(i + "-bump"))
				{
					jigsaw.mask.bumpmapTextures[i] = maskAsset.Load(i + "-bump", typeof(Texture2D)) as Texture2D;
					// With 4 slots, slot 1 gives 0.8 + 2/4*0.1 = 0.85.
					SetProgress(0.8f + ((float)(i + 1) / (float)jigsaw.mask.bumpmapTextures.Length * 0.1f));
					yield return new WaitForEndOfFrame();
				}
			}
		}
		
		SetProgress(0.9f);
		yield return new WaitForSeconds(.2f);
		SetProgress(1);
		
		gameUI.newGamePiecesCount.OpacityTo(1f, 0.5f, 0f).Start();
		
		// Scales the background to the mask size relative to 2048 by 1536, e.g. 1024 by 768 gives
		// 0.5 by 0.5.
		jigsaw.imageBackground.localScale = new Vector3(jigsaw.mask.width / 2048f, jigsaw.mask.height / 1536f, 1f);
		jigsaw.touchManager.Init();
		jigsaw.touchManager.locked = true;
		if (isNewGame)
		{
			// New games start zoomed in by 1.4 with the board shifted, e.g. scale 1 becomes 1.4
			// and the scroll y -1.28*0.7+0.6 = -0.296; PlayButtonPressed animates this back.
			jigsaw.transform.localScale = jigsaw.transform.localScale * 1.4f;
			jigsaw.touchManager.zoom.current = new Vector2(jigsaw.transform.localScale.x, jigsaw.transform.localScale.y);
			jigsaw.touchManager.zoom.SetTarget(jigsaw.touchManager.zoom.target);
			jigsaw.touchManager.scrollBoard.current = new Vector2(0, (-1.28f*(jigsaw.transform.localScale.x-0.7f)+0.6f));
			jigsaw.touchManager.scrollBoard.SetTarget(jigsaw.touchManager.scrollBoard.target);
			jigsaw.board.transform.localPosition = jigsaw.touchManager.scrollBoard.current;
		}

		if (onComplete != null) onComplete();
	}
	
	#region My photo

	/// <summary>
	/// User decided to create a puzzle out of own photography.
	/// </summary>
	public void MyPhoto()
	{
		if (!Main.collections.ContainsKey(-1)) return;
	}
	
	/// <summary>
	/// User returned without picking a photo.
	/// </summary>
	void MyPhotoCancel()
	{
	}
	
	#endregion
}
