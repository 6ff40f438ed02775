/*
 * Shows a modal alert with a title, message and one or two buttons, and separately a progress
 * overlay with three pulsing dots, each over a half-transparent black fade made by the game
 * window. The static methods forward to the instance recorded in Awake, so they work only after
 * that Awake has run. Show blocks touches until the window's grow-in tween ends. A button tap
 * hides the window first and then runs that button's stored action, so the action may open another
 * alert.
 */
using UnityEngine;
using System;

public class AlertWindow : MonoBehaviour
{
    /// <summary>
    /// Set by Awake; the static entry points dereference it without a check.
    /// </summary>
    static AlertWindow instance;

    public Material background2x;
    public Material background;
    public GKText title;
    public GKText message;
    public GKText leftButtonText;
    public GKText rightButtonText;
    public GKText progressText;
    public GKObject leftButton;
    public GKObject rightButton;
    public GKBase window;
    public GKBase buttons;
    public GKBase progress;
    public GKBase dotl;
    public GKBase dotc;
    public GKBase dotr;
    public AnimationCurve appearCurve;
    public AnimationCurve disappearCurve;

    GKObject fade;
    GKObject progressFade;
    GKObject alertBackground;
    /// <summary>
    /// True from the end of Show until DoHide, and button taps are ignored while it is false, so a
    /// second tap during the hide animation runs no action.
    /// </summary>
    Boolean visible;
    
    /// <summary>
    /// Static and overwritten by every Show, so only the latest alert's actions are kept; null
    /// means the button just closes the alert.
    /// </summary>
    static Action onLeftButtonTap;
    static Action onRightButtonTap;

    void Awake()
    {
        leftButton.onTap += (sender, x, y) =>
        {
            if (!visible)
            {
                return;
            }
            
            // Hiding comes before the callback so that a Show made inside the callback sets
            // visible again, which keeps DoHide's completion from deactivating the new window.
            DoHide();
            if (onLeftButtonTap != null)
            {
                onLeftButtonTap();
            }
        };
        rightButton.onTap += (sender, x, y) =>
        {
            if (!visible)
            {
                return;
            }
            
            DoHide();
            if (onRightButtonTap != null)
            {
                onRightButtonTap();
            }
        };

        instance = this;
    }

    public static void ShowProgress(String text = null)
    {
        instance.DoShowProgress(text);
    }

    public static void HideProgress()
    {
        instance.DoHideProgress();
    }
    
	public static void Show(String title, String text, String leftButton, Action leftAction = null, String rightButton = null, Action rightAction = null)
	{
        // Plain alerts use a grey title; ShowError differs only in a reddish title colour.
        instance.Show(new Color32(121, 119, 114, 255), title, text, leftButton, leftAction, rightButton, rightAction);
    }

    public static void ShowError(String title, String text, String leftButton, Action leftAction = null, String rightButton = null, Action rightAction = null)
    {
        instance.Show(new Color32(150, 80, 80, 255), title, text, leftButton, leftAction, rightButton, rightAction);
    }

    public void DoShowProgress(String text)
    {
        GKTouchManager.DisableAllTouches();
        progress.gameObject.SetActive(true);
        progress.UpdateOpacityRecursively(0);
        // CreateFade fills progressFade through the ref, and the fade rises from 0 to full opacity
        // over 0.5 seconds.
        GameRefs.instance.gameWindow.CreateFade(ref progressFade, -7.9F, new Color32(0, 0, 0, 128)).OpacityTo(1, 0.5F, 0).From(0).Start();
        progressText.gameObject.SetActive(text != null);
        if (text != null)
        {
            progressText.text = text;
        }
        progress.OpacityTo(1, 0.5F, 0).IncludeChildren.Start();

        // The dots pulse in turn. Each grow tween's completion starts that dot's shrink and the
        // next dot's grow, and the right dot's chain ends with dotlGrow again, closing a loop that
        // runs until DoHideProgress stops the alert-progress tag.
        GKTween.Base dotlGrow = dotl.Scale(0.25F, 0).To(1.2F, 1.2F).Tags("alert-progress");
        dotlGrow.OnComplete(
            dotl.Scale(0.25F, 0).To(1F, 1F).Tags("alert-progress")).OnComplete(
            dotc.Scale(0.25F, 0).To(1.2F, 1.2F).Tags("alert-progress").OnComplete(
            dotc.Scale(0.25F, 0).To(1F, 1F).Tags("alert-progress")).OnComplete(
            dotr.Scale(0.25F, 0).To(1.2F, 1.2F).Tags("alert-progress").OnComplete(
            dotr.Scale(0.25F, 0).To(1F, 1F).Tags("alert-progress")).OnComplete(
            dotlGrow))).
        Start();
    }

    public void DoHideProgress()
    {
        // Touches come back at once, even though the overlay still fades for 0.2 seconds.
        GKTouchManager.EnableAllTouches();
        progress.OpacityTo(0, 0.2F, 0).IncludeChildren.Start();
        GKTween.Stop("alert-progress");
        if (progressFade != null)
        {
            // The fade object is destroyed and the progress group deactivated only after this 0.2
            // second tween.
            progressFade.OpacityTo(0, 0.2F, 0).OnComplete(() =>
            {
                Destroy(progressFade.gameObject);
                progressFade = null;
                progress.gameObject.SetActive(false);
            }).Start();
        }
    }
    
    void Show(Color32 titleColor, String title, String text, String leftButton, Action leftAction = null, String rightButton = null, Action rightAction = null)
    {
        GKTouchManager.DisableAllTouches();
        window.gameObject.SetActive(true);
        window.transform.localScale = new Vector3(0, 0, 1);
        window.UpdateOpacityRecursively(0);
        GameRefs.instance.gameWindow.CreateFade(ref fade, -7.9F, new Color32(0, 0, 0, 128)).OpacityTo(1, 0.5F, 0).From(0).Start();
        
        this.title.info.topColor = titleColor;
        this.title.info.bottomColor = titleColor;
        this.title.info.outlineColor = titleColor;
        this.title.info.shadowColor = titleColor;
        this.title.text = title;
        message.text = text;
        leftButtonText.text = leftButton;
        // With two buttons they sit 0.8 * Main.scale either side of centre; a single left button
        // is centred and the right one is deactivated.
        if (rightButton != null)
        {
            rightButtonText.text = rightButton;
            this.rightButton.gameObject.SetActive(true);
            this.leftButton.transform.localPosition = new Vector3(-0.8F * Main.scale, 0, -0.01f);
            this.rightButton.transform.localPosition = new Vector3(0.8F * Main.scale, 0, -0.01f);
        }
        else
        {
            this.rightButton.gameObject.SetActive(false);
            this.leftButton.transform.localPosition = new Vector3(0, 0, -0.01f);
        }
        onLeftButtonTap = leftAction;
        onRightButtonTap = rightAction;
        // The meshes are rebuilt now so that their bounds below reflect the new text.
        this.title.UpdateMesh();
        message.UpdateMesh();
        
        // The width is never below 2.5. For example, with Main.scale 1 and texts narrower than
        // 2.5, footWScale = 2.5 / 0.42 ≈ 5.95.
        Single alertWidth = Mathf.Max(new Single[] { this.title.mesh.bounds.size.x, message.mesh.bounds.size.x, 2.5F });
        Single alertHeight = message.mesh.bounds.size.y;
        Single footWScale = alertWidth / (Main.scale * 0.42F);
        Single footHScale = alertHeight / (Main.scale * 0.42F);

        // The buttons go 0.64 * Main.scale below the message and the title 0.4 * Main.scale above
        // it, both measured from half the message height.
        buttons.transform.localPosition = new Vector3(0, -alertHeight/2 - 0.64F * Main.scale);
        this.title.transform.localPosition = new Vector3(0, alertHeight/2 + 0.4F * Main.scale, -0.01f);

        // The background is rebuilt on every Show because its stretch depends on the new text
        // size.
        if (alertBackground != null)
        {
            Destroy(alertBackground.gameObject);
        }
        alertBackground = GameKit.CreateObject(window.transform, "background");
        // This is a 3 by 6 sliced sprite in which only the middle column is stretched, by
        // footWScale, and only the fourth row, by footHScale. The 2x material is used when
        // Main.scale exceeds 1.
        GameKit.CreateSprite(alertBackground, Main.scale > 1 ? background2x : background, (Int32)(128 * Main.scale), (Int32)(256 * Main.scale),
            GameKit.Anchor.MidCenter, 3, 6, new Single[] { 1, footWScale, 1 }, new Single[] { 1, 1, 1, footHScale, 1, 1 });
        alertBackground.transform.localPosition = new Vector3(0, -0.21F * Main.scale, 0.01f);

        // Touches are re-enabled only when this grow-in tween ends.
        window.Scale(0.5F, 0).To(1, 1).Ease(appearCurve).OnComplete(GKTouchManager.EnableAllTouches).Start();
        window.OpacityTo(1, 0.3F, 0).IncludeChildren.Start();
        
        visible = true;
    }

    void DoHide()
    {
        visible = false;
        
        // The fade is destroyed and its field set to null after the 0.4 second fade-out.
        if (fade != null)
        {
            fade.OpacityTo(0, 0.4F, 0).OnComplete(() =>
            {
                Destroy(fade.gameObject);
                fade = null;
            }).Start();
        }
        
        // The window grows to 2x while fading out and is deactivated when the fade ends, unless
        // it was shown again meanwhile; the next Show resets its scale and opacity.
        window.transform.Scale(0.4F, 0).To(2, 2).Ease(disappearCurve).Start();
        window.OpacityTo(0, 0.4F, 0).IncludeChildren.OnComplete(() =>
        {
            if (!visible)
            {
                window.gameObject.SetActive(false);
            }
        }).Start();
    }
}
