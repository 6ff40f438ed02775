/*
 * Runs the main menu. Its buttons start a new puzzle or open the bundles, store and settings
 * windows, and the saved games appear as a horizontally swiped row of covers that resume a game
 * when tapped. Start registers CreateSavedGames with SavedGames.Init, and Enter also calls it, so
 * the row is built whenever saved games exist and the window is active. Each cover's userData is
 * an Action<Boolean> that switches the cover on or off, and Exit switches every cover off before
 * destroying the row. The status line toggles between today's and total statistics, and Escape
 * fades to black and quits.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

public class MainWindow : GKWindow
{
    public SettingsWindow settingsWindow;
    public StoreWindow storeWindow;
    public BundlesWindow bundlesWindow;
    public BundleWindow bundleWindow;
    public CollectionWindow collectionWindow;
    public GameWindow gameWindow;
    public GKBase newPuzzleButton;
    public GKBase myPuzzlesButton;
    public GKBase morePuzzlesButton;
    public GKBase settingsButton;
    public GKSwipeBox gamesSwipeBox;
    public GKText statusText;
    public GKBase leaderboardsButton;
    public GKBase achievementsButton;
    public GKBase infoButton;
    public GKBase leftArrowButton;
    public GKBase rightArrowButton;
    
    GKBase[] images;
    bool[] imagesLoaded;

    /// <summary>
    /// These are the cover backing tints, cycled in cover order.
    /// </summary>
    readonly Color32[] mainOverlayColors =
    {
        new Color32(221, 255, 186, 255),
        new Color32(187, 223, 255, 255),
        new Color32(253, 243, 194, 255),
        new Color32(255, 255, 255, 255)
    };

    //
    // Unity's methods
    //

    void Awake()
    {
        newPuzzleButton.onTap += (sender_, x, y) =>
        {
            // Taps do nothing until all collection tables are loaded and both the image and shape
            // tables have entries.
            if (Main.collections == null || Main.imageCollections == null || Main.shapeCollections == null || Main.imageCollections.Count == 0 || Main.shapeCollections.Count == 0)
            {
                return;
            }

            KeyValuePair<Collection, Int32> imageCi = GamePrefs.GetImageCollection();
            KeyValuePair<Collection, Int32> shapeCi = GamePrefs.GetShapeCollection();
            // When the chosen image collection has a shape at that position, the shape is taken
            // from the same collection and position, replacing the saved shape choice.
            if (imageCi.Key.ShapeExists(imageCi.Value))
            {
                shapeCi = imageCi;
            }
            // Both positions are passed one higher than the values GamePrefs returned. Argument 1
            // is true here, while OnCoverTap passes false.
            SavedGame savedGame = new SavedGame(imageCi.Key, imageCi.Value + 1, shapeCi.Key, shapeCi.Value + 1, 0);
            SwitchTo(GameRefs.instance.gameWindow, Switch.Fade, argumentCopy.Set(0, savedGame).Set(1, true));
        };

        myPuzzlesButton.onTap += (sender_, x, y) =>
        {
            SwitchTo(bundlesWindow, Switch.Fade);
        };

        morePuzzlesButton.onTap += (sender_, x, y) =>
        {
            SwitchTo(storeWindow, Switch.Fade);
        };
        
        settingsButton.onTap += (sender_, x, y) =>
        {
            AdsPlugins.Checkpoint("settings opened");
            SwitchTo(settingsWindow, Switch.MoveUp);
        };
        
        statusText.onTap += (sender_, x, y) =>
        {
            GKTouchManager.DisableAllTouches();
            statusText.OpacityTo(0, 0.25F, 0).OnComplete(() =>
            {
                // Each tap shows whichever of today's and total statistics is not on screen.
                UpdateStatus(!statusText.text.StartsWith("Today"));
                statusText.OpacityTo(1, 0.25F, 0).OnComplete(GKTouchManager.EnableAllTouches).Start();
            }).Start();
        };
        
        leaderboardsButton.gameObject.SetActive(false);
        achievementsButton.gameObject.SetActive(false);

        leftArrowButton.onTap += (sender, x, y) =>
        {
            // Each arrow moves the row by one cover step of 6 * Main.scale, the same as stickStep;
            // the left arrow raises x to bring earlier covers into view.
            Vector3 p = gamesSwipeBox.GetPosition();
            gamesSwipeBox.SetTargetPosition(p.x + 6 * Main.scale, p.y);
        };

        rightArrowButton.onTap += (sender, x, y) =>
        {
            Vector3 p = gamesSwipeBox.GetPosition();
            gamesSwipeBox.SetTargetPosition(p.x - 6 * Main.scale, p.y);
        };
    }

    void Start()
    {
        GameRefs.instance.musicPlayer.Init();
        GameRefs.instance.musicPlayer.Play();
        Enter();
        // CreateSavedGames is passed to SavedGames.Init as a callback; the call made by Enter
        // above returns early while GetSavedGames returns null.
        SavedGames.Init(CreateSavedGames);
    }

    //
    // GKWindow's methods
    //

    public override void Enter()
    {
        base.Enter();
        CreateSavedGames();
        UpdateStatus();
    }

    public override void Exit()
    {
        // Each cover's userData is called with false before the children are destroyed, and tweens
        // tagged overlays are stopped.
        Int32 cnt = images == null ? 0 : images.Length;
        for (Int32 i = 0; i < cnt; i++)
        {
            GKBase o = images[i];
            if (o != null && o.userData != null)
            {
                ((Action<Boolean>)o.userData)(false);
            }
        }

        GKTween.Stop("overlays");
        GameKit.DestroyChildren(gamesSwipeBox);
        base.Exit();
    }

    //
    // Support methods
    //

    void CreateSavedGames()
    {
        SavedGame[] savedGames = SavedGames.GetSavedGames();
        // Returning early while no saved games exist or the window is inactive lets both Enter and
        // the SavedGames callback call this method.
        if (savedGames == null || !gameObject.activeSelf)
        {
            return;
        }

        // Old handlers are cleared so that repeated builds do not stack onSwipe handlers.
        gamesSwipeBox.ClearEvents();

        gamesSwipeBox.onSwipe += (visible, pos) =>
        {
            Int32 cnt = images.Length;
            for (Int32 i = 0; i < cnt; i++)
            {
                GKBase o = images[i];
                if (o != null)
                {
                    if (Mathf.Abs(-pos.x - o.transform.localPosition.x) < GKResolutionManager.width)
                    {
                        ((Action<Boolean>)o.userData)(true);
                    }
                }
            }

            for (Int32 i = 0; i < cnt; i++)
            {
                GKBase o = images[i];
                if (o != null)
                {
                    ((Action<Boolean>)o.userData)(false);
                }
            }
        };

        Collection.InitOverlays();
        images = new GKBase[savedGames.Length];
        Int32 index = 0, colorIndex = 0;
        // dif shifts every cover left by 0 for a single game, and otherwise by 2 (when isiPad is
        // set or the width exceeds 10) or 1.5, times Main.scale. yScale is 0.85 on screens at most
        // 6 high, or wider than 19 and under 13 high, and it scales both cover size and spacing.
        Single dif = savedGames.Length <= 1 ? 0 : ((GKResolutionManager.isiPad || GKResolutionManager.width > 10) ? 2 : 1.5f) * Main.scale;
        Single yScale = (GKResolutionManager.height <= 6 || (GKResolutionManager.width > 19 && GKResolutionManager.height < 13)) ? 0.85F : 1;
        foreach (SavedGame s in savedGames)
        {
            Collection ci = Main.collections[s.imageNid];
            Collection maskCi = Main.collections[s.maskNid];

            GKBase o;
            // Portrait covers use a 275 by 367 overlay with the portrait backing art, and
            // landscape covers use 482 by 359 with the landscape art. The tinted back sits at z
            // 0.02, behind the front at 0.01.
            if (ci.IsPortrait(s.imageIndex))
            {
                o = ci.CreateOverlay(gamesSwipeBox, 275, 367, s.imageIndex, maskCi, s.maskIndex, s, sg =>
                {
                    OnCoverTap((SavedGame)sg);
                }, false, false);

                GKObject newObj = GameKit.CopyFrom(GameKit.CreateObject(o, "new-obj"), GameRefs.instance.mainCoverPortraitBack);
                // colorIndex % 4 cycles the four tints, so the fifth cover takes the first colour
                // again.
                newObj.color = mainOverlayColors[colorIndex % mainOverlayColors.Length];
                newObj.transform.localPosition = new Vector3(0, GKResolutionManager.isRetina ? -0.1f : -0.04F, 0.02f);
                GameKit.CopyFrom(GameKit.CreateObject(o, "new-obj"), GameRefs.instance.mainCoverPortraitFront).transform.localPosition = new Vector3(0, GKResolutionManager.isRetina ? -0.1f : -0.04F, 0.01f);
            }
            else
            {
                o = ci.CreateOverlay(gamesSwipeBox, 482, 359, s.imageIndex, maskCi, s.maskIndex, s, sg =>
                {
                    OnCoverTap((SavedGame)sg);
                }, false, false);

                GKObject newObj = GameKit.CopyFrom(GameKit.CreateObject(o, "new-obj"), GameRefs.instance.mainCoverBack);
                newObj.color = mainOverlayColors[colorIndex % mainOverlayColors.Length];
                newObj.transform.localPosition = new Vector3(0, GKResolutionManager.isRetina ? -0.1f : -0.04F, 0.02f);
                GameKit.CopyFrom(GameKit.CreateObject(o, "new-obj"), GameRefs.instance.mainCoverFront).transform.localPosition = new Vector3(0, GKResolutionManager.isRetina ? -0.1f : -0.04F, 0.01f);
            }
            colorIndex++;

            // A finished game shows its play time and finish date, and an unfinished one shows its
            // progress percentage; a game with zero progress gets no label.
            if (s.progress != 0 || s.finished)
            {
                if (s.finished)
                {
                    DateTime finishedAt = new DateTime(s.finishedAt);
                    GameObject l = (GameObject)Instantiate(GameRefs.instance.mainCoverCompletedLabel);
                    l.transform.parent = o.transform;
                    l.transform.localPosition = new Vector3(ci.IsPortrait(s.imageIndex) ? 0.3F : 1.4F, -1.2F, -0.1F) * Main.scale;
                    GKText t = l.GetComponent<GKText>();
                    t.mesh = null;
                    t.text = GameMisc.FormatTime(s.time);
                    t = l.transform.Find("date").gameObject.GetComponent<GKText>();
                    t.mesh = null;
                    t.text = finishedAt.ToString("MMM dd, yyyy");
                }
                else
                {
                    GameObject l = (GameObject)Instantiate(GameRefs.instance.mainCoverProgressLabel);
                    l.transform.parent = o.transform;
                    l.transform.localPosition = new Vector3(ci.IsPortrait(s.imageIndex) ? 0.36F : 1.4F, -1.5F, -0.1F) * Main.scale;
                    GKText t = l.GetComponent<GKText>();
                    t.mesh = null;
                    t.text = "%c206020" + s.progress + "% %c404040Completed";
                }
            }

            // For example, with Main.scale 1, yScale 1 and dif 1.5, covers sit at x = -1.5, 4.5
            // and 10.5. Each cover is tilted by a random 0 to 2 degrees, with the sign alternating
            // by index.
            o.transform.localPosition = new Vector3(yScale * (index * 6) * Main.scale - dif, GKResolutionManager.height < 7 ? 0.1f : 0);
            o.transform.localEulerAngles = new Vector3(0, 0, UnityEngine.Random.Range(0F, 2F) * (index % 2 == 0 ? 1 : -1));
            o.transform.localScale = new Vector3(yScale, yScale, 1);

            // The cover is switched on only if its centre is within one screen width of the view;
            // with the box at x 0 and a width of 10, the cover at 10.5 stays off.
            images[index] = o;
            ((Action<Boolean>)o.userData)(Mathf.Abs(-gamesSwipeBox.transform.localPosition.x - o.transform.localPosition.x) < GKResolutionManager.width);

            index++;
        }

        gamesSwipeBox.stickStep = 6 * Main.scale;
        // This bounds scrolling at the last cover. With three covers and the numbers above it is
        // -(2 * 6) + 3 = -9, and it is never above 0.
        gamesSwipeBox.minimumPosition.x = Mathf.Min(-(index - 1) * 6 * Main.scale * yScale + dif * 2, 0);
    }

    void OnCoverTap(SavedGame s)
    {
        Collection ci = null;
        Collection maskCi = null;
        // Both collections must exist, both indexes must not exceed their image counts and both
        // collections must be downloaded; otherwise the failed sound plays and nothing opens.
        if (!Main.collections.TryGetValue(s.imageNid, out ci) || !Main.collections.TryGetValue(s.maskNid, out maskCi) ||
            ci.imagesCount < s.imageIndex || maskCi.imagesCount < s.maskIndex || !ci.isDownloaded || !maskCi.isDownloaded)
        {
            GKSounds.PlaySound("failed");
            return;
        }

        SwitchTo(gameWindow, Switch.Fade, argumentCopy.Set(0, s).Set(1, false));
    }

    void UpdateStatus(Boolean today = true)
    {
        String text = string.Empty;
        if (today)
        {
            // Today's pieces are clamped at 0. Seconds are rounded to whole minutes and shown as
            // hours:minutes, so 3720 seconds gives 62 minutes and "01:02".
            Int32 p = Mathf.Max(GamePrefs.todayPieces, 0);
            Int32 t = Mathf.RoundToInt(GamePrefs.todaySeconds / 60F);
            text = "Today: " + p + " pieces, " + String.Format("{0:00}:{1:00}", t / 60, t % 60) + " minutes";
        }

        if (!today || text.Length == 0)
        {
            Int32 p = GamePrefs.totalPieces;
            Int32 t = Mathf.RoundToInt(GamePrefs.totalSeconds / 60F);
            text = "Total: " + p + " pieces, " + String.Format("{0:00}:{1:00}", t / 60, t % 60) + " minutes";
        }

        statusText.text = text;
        statusText.UpdateMesh();
    }

    protected override void ProcessKeys()
    {
        base.ProcessKeys();
        
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            GKTouchManager.DisableAllTouches();
            GameRefs.instance.musicPlayer.Stop();
            // Touches and music are stopped, then a full-screen black fade covers the screen over
            // 1.1 seconds before Application.Quit.
            CreateFade(ref GKWindow.fullscreenFade, -9, new Color32(0, 0, 0, 255));
            fullscreenFade.OpacityTo(1F, 1.1F, 0).From(0).Activate.OnComplete(() =>
            {
                Application.Quit();
            }).Start();
        }
    }
}
