/*
 * Runs the end-of-puzzle screen. Awake wires the buttons and two outside events once. Show fills
 * in the time, date, piece count, speed and helper icons, plays the stamp and slide-in animations,
 * and may build a tile for the next image in the same collection; Hide stops the end music,
 * restores the status bar and banner, and removes that tile. Saving and sharing go through
 * MakeScreenshot, which hides the buttons, runs the Screenshot coroutine and stores the resulting
 * path in imagePath for the email, Facebook and album code to read. Touch input is turned off
 * around each animation and turned back on when its tween or callback completes.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;

public class GameEnd : MonoBehaviour {
    /// <summary>
    /// Parent of the button bar: Show slides it up from y = -3 to 0, HideButtons sends it back
    /// down, and its own tap handler restores it after a grid preview.
    /// </summary>
    public GKBase   buttons;
    public GKBase   menuButton;
    public GKBase   replayButton;
    public GKBase   gridButton;
    public GKBase   abandonButton;
    public GKBase   stamp;
    public GKBase   flashlight;
    public GKText   yourTime;
    public GKText   dateFinished;
    public GKText   avgSpeed;
    public GKText   pieces;
    public GKObject facebookButton;
    public GKObject twitterButton;
    public GKObject emailButton;
    public GKObject saveButton;
    public GKObject nextPuzzle;
    public GKObject iconAR;
    public GKObject iconARA;
    public GKObject iconE;
    public GKObject iconM;
    public GKObject iconP;
    public GKBase   abandon;
    public GKBase   yesButton;
    public GKBase   noButton;
    public AnimationCurve stampScaleCurve;
    private string postStatus;
    private string imagePath;
    /// <summary>
    /// Overlay that Show builds for the next-puzzle tile; Hide destroys it after a 0.5 s delay and
    /// clears the field.
    /// </summary>
    private GKBase nextPuzzleImage;
    /// <summary>
    /// Null means no next puzzle is offered, and the nextPuzzle tap handler checks it before
    /// starting a game.
    /// </summary>
    private Collection nextImageCollection;
    private Collection nextMaskCollection;
    private int nextImageIndex;
    private int nextMaskIndex;

    void Awake() {
        facebookButton.onTap += (a, b, c) => { ShareOnFacebook(); };
        twitterButton.onTap += (a, b, c) => { ShareOnTwitter(); };
        emailButton.onTap += (a, b, c) => { EMail(); };
        saveButton.onTap += (a, b, c) => { SaveToAlbum(); };
        menuButton.onTap += (a, b, c) => { Hide(); };
        replayButton.onTap += (a, b, c) => { Hide(); GameWindow.instance.Restart(); };

        // Shared by the grid and buttons handlers. A grid tap sets it and hides the buttons for a
        // full view, so the next tap on the buttons area brings them back once and clears it.
        bool preview = false;
        gridButton.onTap += (a, b, c) => {
            preview = true;
            HideButtons();
            GameWindow.instance.jigsaw.ToggleShine();
        };

        buttons.ghost = true;
        buttons.onTap += (a, b, c) => {
            if (preview) {
                ShowButtons();
                preview = false;
            }
        };

        // Pops the abandon dialog in, from double size and zero opacity to normal size and full
        // opacity over 0.25 s. Touches stay off until the fade completes.
        abandonButton.onTap += (a, b, c) => {
            GKTouchManager.DisableAllTouches();
            abandon.transform.localScale = new Vector3(2, 2, 1);
            abandon.UpdateOpacityRecursively(0);
            abandon.Scale(0.25f).To(1, 1).Start();
            abandon.OpacityTo(1, 0.25f).Activate.IncludeChildren.OnComplete(GKTouchManager.EnableAllTouches).Start();
        };
        nextPuzzle.onTap += (a, b, c) => {
            if (nextImageCollection != null) {
                Hide();
                SavedGame savedGame = new SavedGame(
                    nextImageCollection,
                    nextImageIndex,
                    nextMaskCollection,
                    nextMaskIndex,
                    0);
                // Reopens the game window with a fade, passing the new SavedGame in argument slot
                // 0 and true in slot 1. The game starts from the image after the finished one.
                GameWindow.instance.SwitchTo(GameRefs.instance.gameWindow, GKWindow.Switch.Fade, GameWindow.instance.argument
                    .Set(0, savedGame)
                    .Set(1, true));
            }
        };
        yesButton.onTap += (a, b, c) => {
            Hide();
            GameWindow.instance.ExitGame(true);
        };
        noButton.onTap += (a, b, c) => {
            GKTouchManager.DisableAllTouches();
            // Reverses the pop-in: the dialog grows back to double size while it fades out, and
            // touches stay off until the fade ends.
            abandon.Scale(0.25f).To(2, 2).Start();
            abandon.OpacityTo(0, 0.25f).IncludeChildren.Activate.OnComplete(GKTouchManager.EnableAllTouches).Start();
        };

        // Posting waits for a login. Show resets imagePath to null, so a login posts only once a
        // screenshot path has been stored since the screen was last shown.
        FacebookManager.loginSucceededEvent += () => {
            if (imagePath != null) {
                PostToFacebook();
            }
        };

        GKBindingManager.onSaveToAlbumFinished += (int error) => {
            // Only these two codes produce a message: -3310 is reported as the privacy restriction
            // and 0 as success. Any other code shows nothing.
            if (error == -3310) {
                GameMisc.ShowInfotext("%cdd8080Photo is not saved because of Photo privacy restriction!");
            } else if (error == 0) {
                GameMisc.ShowInfotext("Saved to your Photos!");
            }
        };
    }

    public void Show(int time, int besttime, DateTime date) {
        GameRefs.instance.musicPlayer.Stop();
        AdsPlugins.HideBanner();

        // Cleared so that a later Facebook login cannot post a screenshot taken before this screen
        // was shown.
        imagePath = null;

        gameObject.SetActive(true);
        nextImageCollection = null;
        // The next-puzzle tile shows only when the finished image's collection is known, has a
        // positive id and holds at least imageIndex + 1 images.
        bool showNextPuzzle = Main.collections != null
            && Main.collections.TryGetValue(GameWindow.instance.savedGame.imageNid, out nextImageCollection)
            && nextImageCollection.id > 0
            && !((nextImageCollection.imagesCount - 1) < GameWindow.instance.savedGame.imageIndex);
        nextPuzzle.gameObject.SetActive(showNextPuzzle);
        if (showNextPuzzle) {
            // Worked example: finishing image 3 offers image 4, masked by the finished game's
            // mask. If the image collection has a shape at index 3, that collection and index 4
            // are used for the mask instead.
            nextImageIndex = GameWindow.instance.savedGame.imageIndex + 1;
            nextMaskCollection = Main.collections[GameWindow.instance.savedGame.maskNid];
            nextMaskIndex = GameWindow.instance.savedGame.maskIndex;
            if (nextImageCollection.ShapeExists(nextImageIndex - 1)) {
                nextMaskCollection = nextImageCollection;
                nextMaskIndex = nextImageIndex;
            }
            nextPuzzleImage = nextImageCollection.CreateOverlay(nextPuzzle,
                169, 128,
                nextImageIndex, nextMaskCollection, nextMaskIndex,
                null, null,
                false,
                false);
            // Tilts the tile to 357 degrees and moves it slightly along z. Its userData is then
            // called as an Action<bool> with true, and Hide calls it with false before destroying
            // the overlay.
            nextPuzzleImage.transform.localEulerAngles = new Vector3(0, 0, 357);
            nextPuzzleImage.transform.localPosition = new Vector3(0f, 0f, 0.01f);
            ((Action<bool>)nextPuzzleImage.userData)(true);
        } else {
            nextImageCollection = null;
        }

        abandon.gameObject.SetActive(false);
        flashlight.gameObject.SetActive(false);

        // Starts the tile off to the right; at the end of Show it slides to x = 0.
        nextPuzzle.transform.localPosition = new Vector3(6f, 0, 0);

        // When appNode is null, postStatus keeps whatever value it had before, and the email and
        // Facebook texts use that value.
        if (Ela.appNode != null)
            postStatus = "I have completed this jigsaw puzzle for " + GameMisc.FormatTime(time) + ". Can you beat my time? " + Ela.appNode["itunesurl"];
        
        yourTime.text = GameMisc.FormatTime(time);
        dateFinished.text = date.ToString("MMM dd, yyyy");
        pieces.text = Jigsaw.instance.pieces.Length.ToString();
        // Pieces per minute, with time taken as seconds: 120 pieces in 240 s gives 120 / 4 = 30
        // pieces/min.
        avgSpeed.text = Mathf.RoundToInt(Jigsaw.instance.pieces.Length / (time / 60f)) + " pieces/min";

        stamp.UpdateOpacityRecursively(0);
        // The stamp fades in while it shrinks from five times its size to normal, shaped by
        // stampScaleCurve.
        stamp.OpacityTo(1, 1, 1).From(0).IncludeChildren.Start();
        stamp.Scale(1, 1).From(5, 5).To(1, 1).Ease(stampScaleCurve).Start();
        GKSounds.PlaySound("stamp", 2);

        // The card squashes to 0.95, and when that finishes a second tween brings it back to 1.
        transform.parent.Scale(0.1f, 2).To(0.95f, 0.95f).OnComplete(transform.parent.Scale(0.2f, 0).To(1, 1)).Start();

        twitterButton.GetComponent<BoxCollider>().enabled = true;
        twitterButton.color = new Color32(255, 255, 255, 255);

        // All three share buttons are hidden each time the screen is shown.
        facebookButton.gameObject.SetActive(false);
        twitterButton.gameObject.SetActive(false);
        emailButton.gameObject.SetActive(false);

        // usedHelpers is a bit mask of GamePrefs.Helpers; all but Magnet map to these icons.
        // Unused helpers are dimmed to 25% opacity.
        iconARA.alpha = (Jigsaw.instance.usedHelpers & (int)GamePrefs.Helpers.AutoRotateAll) != 0 ? 1 : 0.25f;
        iconAR.alpha = (Jigsaw.instance.usedHelpers & (int)GamePrefs.Helpers.AutoRotate) != 0 ? 1 : 0.25f;
        iconE.alpha = (Jigsaw.instance.usedHelpers & (int)GamePrefs.Helpers.Edges) != 0 ? 1 : 0.25f;
        iconM.alpha = (Jigsaw.instance.usedHelpers & (int)GamePrefs.Helpers.Mask) != 0 ? 1 : 0.25f;
        iconP.alpha = (Jigsaw.instance.usedHelpers & (int)GamePrefs.Helpers.Preview) != 0 ? 1 : 0.25f;

        // Touches stay disabled until the button bar has slid up from y = -3 to 0.
        GKTouchManager.DisableAllTouches();
        buttons.transform.localPosition = new Vector3(0, -3f);
        buttons.Move(0.5f, 2).ToY(0).OnComplete(GKTouchManager.EnableAllTouches).Start();
        nextPuzzle.Move(0.5f, 2).ToX(0).Start();

        // The fullscreen ad is requested at once and shown after a 2.5 s delay.
        AdsPlugins.LoadFullscreen("game_end");
        this.Delay(2.5f, AdsPlugins.ShowFullscreen).Start();
    }

    public void Hide() {
        // The tile's userData callback receives false and the tile is destroyed, both after 0.5 s
        // rather than at once.
        if (nextPuzzleImage != null) {
            this.Delay(0.5f, () => {
                ((Action<bool>)nextPuzzleImage.userData)(false);
                Destroy(nextPuzzleImage.gameObject);
                nextPuzzleImage = null;
            }).Start();
        }
        // Swaps the end-game music for the normal player, shows the status bar again if the app
        // uses one, and brings back the bottom banner that Show hid.
        Main.instance.endgameMusic.Stop();
        GameRefs.instance.musicPlayer.Play(true);
        if (Main.statusBarVisible) {
            GKBinding.SetStatusBarHidden(false, GKBinding.Animation.Slide);
        }
        AdsPlugins.ShowBanner(AdsPlugins.BOTTOM_CENTER, false);
    }

    /// <summary>
    /// Clears the card for a full view of the puzzle: the stamp moves up, the tile moves right, the
    /// buttons move down, and the jigsaw scales to 1024 / mask width (0.5 for a 2048-wide mask).
    /// onComplete runs when the buttons finish moving.
    /// </summary>
    private void HideButtons(Action onComplete = null) {
        if (Main.statusBarVisible) {
            GKBinding.SetStatusBarHidden(true, GKBinding.Animation.Slide);
        }
        stamp.Move(0.2f).ToY(4 * Main.scale).Start();
        nextPuzzle.Move(0.2f).ToX(6 * Main.scale).Start();
        buttons.Move(0.25f).ToY(-3f).OnComplete(onComplete).Start();
        Jigsaw.instance.Scale(0.24f).To(1024f / Jigsaw.instance.mask.width, 1024f / Jigsaw.instance.mask.width).Start();
    }

    /// <summary>
    /// Reverses HideButtons. The jigsaw returns to 934 / mask width, about 0.456 for a 2048-wide
    /// mask, and onComplete runs when the buttons are back in place.
    /// </summary>
    private void ShowButtons(Action onComplete = null) {
        if (Main.statusBarVisible) {
            GKBinding.SetStatusBarHidden(false, GKBinding.Animation.Slide);
        }
        stamp.Move(0.2f).ToY(0).Start();
        nextPuzzle.Move(0.2f).ToX(0).Start();
        buttons.Move(0.5f).ToY(0).OnComplete(onComplete).Start();
        Jigsaw.instance.Scale(0.24f).To(934f / Jigsaw.instance.mask.width, 934f / Jigsaw.instance.mask.width).Start();
    }

    /// <summary>
    /// The gallery save runs only after MakeScreenshot has stored the capture's path in imagePath.
    /// </summary>
    private void SaveToAlbum() {
        AdsPlugins.Checkpoint("save to album", GameWindow.checkpointDict);
        MakeScreenshot(() => {
            EtceteraAndroid.saveImageToGallery(imagePath, "");
        });
    }

    private void ShareOnFacebook() {
    }
    private void ShareOnTwitter() {
    }
    /// <summary>
    /// With the shine overlay visible, the text is the stored info text plus the app link, or the
    /// link alone if there is no info text. Otherwise it is the completion message built in Show.
    /// </summary>
    private void EMail() {
        string infotext = Ela.appNode["itunesurl"];
        if (Jigsaw.instance.IsShineVisible()) {
            if (GameWindow.infoText != null)
                infotext = GameWindow.infoText + "\n" + Ela.appNode["itunesurl"];
        } else {
            infotext = postStatus;
        }
        AdsPlugins.Checkpoint("send by email opened", GameWindow.checkpointDict);
        MakeScreenshot(() => {
            EtceteraAndroid.showEmailComposer(null, "Check out this Jigsaw Puzzle!", infotext, false, imagePath);
        });
    }
    /// <summary>
    /// Reads the file at imagePath, so it needs a stored capture. The text follows the same choice
    /// as EMail but without the link. The checkpoint, message and sound happen only in the post
    /// callback.
    /// </summary>
    private void PostToFacebook() {
        string infotext = "";
        if (Jigsaw.instance.IsShineVisible()) {
            if (GameWindow.infoText != null)
                infotext = GameWindow.infoText;
        } else {
            infotext = postStatus;
        }
        Facebook.instance.postImage(File.ReadAllBytes(imagePath), infotext, (a, b) => {
            AdsPlugins.Checkpoint("share on facebook", GameWindow.checkpointDict);
            GameMisc.ShowInfotext("Posted on facebook!");
            GKSounds.PlaySound("share complete");
        });
    }
    private void PostToTwitter() {
        string infotext = Ela.appNode["itunesurl"];
        if (Jigsaw.instance.IsShineVisible()) {
            if (GameWindow.infoText != null)
                infotext = GameWindow.infoText + "\n" + Ela.appNode["itunesurl"];
        } else {
            infotext = postStatus;
        }
        AdsPlugins.Checkpoint("share on twitter", GameWindow.checkpointDict);
    }

    /// <summary>
    /// Starts the capture only after HideButtons finishes, so the card is off screen when it is
    /// taken. imagePath is set before onSuccess because the callers read it. On success or failure,
    /// the buttons come back and touches are re-enabled once they finish moving.
    /// </summary>
    private void MakeScreenshot(Action onSuccess) {
        GKTouchManager.DisableAllTouches();
        HideButtons(() => {
            StartCoroutine(Screenshot(
                (path) => {
                    imagePath = path;
                    onSuccess();
                },
                () => {
                    AlertWindow.ShowError("Failed!", "Something went wrong!", "Close");
                }, () => {
                    ShowButtons(GKTouchManager.EnableAllTouches);
                }));
        });
    }

    /// <summary>
    /// Coroutine that leaves a PNG path for sharing. With the shine overlay visible it reuses
    /// GameWindow.imagePath, so no screen is captured and no rotation is set. Otherwise the screen
    /// is captured and moved to the cache folder. onComplete runs after onSuccess, or after onError
    /// when no capture appears.
    /// </summary>
    IEnumerator Screenshot(Action<string> onSuccess, Action onError, Action onComplete) {
        GKTouchManager.DisableAllTouches();
        yield return new WaitForSeconds(0.1f);
        // In the editor, CaptureScreenshot writes a relative file name to the project folder; on
        // devices it writes to persistentDataPath. The path is built to match.
        string path = Application.isEditor ? (Application.dataPath + "/../screenshot.png") : Application.persistentDataPath + "/screenshot.png";
        int rotate = 0;
        if (Jigsaw.instance.IsShineVisible()) {
            path = GameWindow.imagePath;
        } else {
            if (File.Exists(path)) {
                File.Delete(path);
            }
            Application.CaptureScreenshot("screenshot.png");
            // CaptureScreenshot writes the file asynchronously, so this polls every 0.1 s for up
            // to 40 tries, about 4 seconds. When the time runs out the error is reported.
            for (var ts = 0; !File.Exists(path) && ts < 40; ts++) {
                yield return new WaitForSeconds(0.1f);
            }
            if (!File.Exists(path)) {
                onError();
                onComplete();
                yield break;
            }
            yield return null;
            string newpath = Application.temporaryCachePath + "/screenshot.png";
            if (File.Exists(newpath)) {
                File.Delete(newpath);
            }
            // Any older copy in the cache folder is deleted first, because File.Move throws when
            // the target already exists.
            File.Move(path, newpath);
            path = newpath;

            rotate = Jigsaw.instance.isPortrait ? -90 : 0;
        }
        // Both branches end here. A camera sound plays and the flashlight fades out over one
        // second before onSuccess receives the path.
        GKSounds.PlaySound("camera-shot");
        flashlight.gameObject.SetActive(true);
        flashlight.OpacityTo(0, 1).From(1).Activate.Start();

        yield return new WaitForSeconds(1);

        onSuccess(path);
        onComplete();
    }
}
