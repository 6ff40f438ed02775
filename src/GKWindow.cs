/*
 * Switches the game between screen windows. SwitchTo records the current window and its argument
 * in a static history that every window shares. SwitchToWindow then blocks touches and runs a fade
 * or a slide. During the transition it calls Exit on the outgoing window, gives the incoming
 * window its argument and calls Enter on it, and it restores touches when the last tween ends.
 * SwitchBack pops the history to return. Show and Hide wrap Enter and Exit around a
 * caller-supplied animation, such as those in Animations, and Argument carries indexed values
 * between windows.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GKWindow : MonoBehaviour
{
	public string atlasGroup;
	
	private Argument _argument;
    /// <summary>
    /// Never returns null. The first read creates an empty Argument, so SwitchTo always stores a
    /// usable value in the history.
    /// </summary>
    public Argument argument
    {
        get
        {
            if (_argument == null)
            {
                _argument = new Argument();
            }
            return _argument;
        }
        set { _argument = value; }
    }
	
    /// <summary>
    /// Copies the slot array, so Set calls on the copy leave the window's own argument untouched,
    /// though the stored objects are shared. With no argument yet, this yields an empty Argument.
    /// </summary>
    public Argument argumentCopy
    {
        get { return new Argument(_argument); }
    }

    public enum Switch
    {
        Fade,
        MoveUp,
        MoveDown,
    }
    
    /// <summary>
    /// History of windows to return to, shared by all windows. The 4 is only the starting capacity.
    /// </summary>
    static List<KeyValuePair<GKWindow, Argument>> stack = new List<KeyValuePair<GKWindow, Argument>>(4);
    
    public void SwitchTo(GKWindow window, Switch switchMode, Argument argument = null)
    {
        stack.Add(new KeyValuePair<GKWindow, Argument>(this, this.argument));
        // Keeps at most 20 entries by dropping the oldest, so going back further than that is not
        // possible.
        if (stack.Count > 20) stack.RemoveAt(0);
        SwitchToWindow(window, switchMode, argument);
    }
    
    public void SwitchBack(Switch switchMode)
    {
        // With an empty history nothing happens, and touches are left as they were.
        if (stack.Count == 0) return;
        KeyValuePair<GKWindow, Argument> pair = stack[stack.Count-1];
        // The popped entry is not pushed again, so going back shrinks the history instead of
        // recording the window being left.
        stack.RemoveAt(stack.Count-1);
        SwitchToWindow(pair.Key, switchMode, pair.Value);
    }
    
    void SwitchToWindow(GKWindow window, Switch switchMode, Argument argument)
    {
        // Touches stay disabled for the whole transition. Each branch below re-enables them only
        // once its final tween completes.
        GKTouchManager.DisableAllTouches();
        
        if (switchMode == Switch.Fade)
        {
            // The black overlay fades in over 0.4 s. Only when the screen is covered are the
            // windows swapped, which hides the change; then the same overlay fades back out.
            CreateFade(ref fullscreenFade, -9, new Color32(0, 0, 0, 255)).OpacityTo(1, 0.4f).From(0).Activate.OnComplete
            (delegate()
                {
                    Exit();
                    // The argument is set before Enter so that an overridden Enter can already
                    // read it. A window that a slide left off-screen comes back to its place.
                    window._argument = argument;
                    window.transform.localPosition = new Vector3(0, 0, window.transform.localPosition.z);
                    window.Enter();
                    fullscreenFade.OpacityTo(0, 0.4f).Activate.OnComplete
                    (delegate()
                     {
                        GKTouchManager.EnableAllTouches();
                     }).Start();
                }).Start();
        }
        else if (switchMode == Switch.MoveUp)
        {
            window._argument = argument;
            window.Enter();
            // MoveUp starts the new window one screen height below and slides it to 0 while this
            // one slides up and off. This window is exited only after its slide ends, so both are
            // visible during the move.
            window.transform.localPosition = new Vector3(0, -GKResolutionManager.height, window.transform.localPosition.z);
            window.Move(0.4f).ToY(0).Start();
            this.Move(0.4f).FromY(0).ToY(GKResolutionManager.height).OnComplete
            (delegate()
                {
                    Exit();
                    GKTouchManager.EnableAllTouches();
                }).Start();
        }
        else if (switchMode == Switch.MoveDown)
        {
            window._argument = argument;
            window.Enter();
            // Mirror of MoveUp: the new window comes in from above and this one leaves downward.
            window.transform.localPosition = new Vector3(0, GKResolutionManager.height, window.transform.localPosition.z);
            window.Move(0.4f).ToY(0).Start();
            this.Move(0.4f).FromY(0).ToY(-GKResolutionManager.height).OnComplete
            (delegate()
                {
                    Exit();
                    GKTouchManager.EnableAllTouches();
                }).Start();
        }
    }

    /// <summary>
    /// Overlay used by Fade. It is created on first use through CreateFade's ref parameter and
    /// reused afterwards.
    /// </summary>
    public static GKObject fullscreenFade;
    public static class Animations
    {
        public static void ScaleUp(GKWindow window, System.Action onComplete)
        {
            // Opacity and scale both start at 0, so the window grows and fades in from nothing
            // over 0.4 s. onComplete is attached to the scale tween.
            GKBase gkbase = window.gameObject.GetComponent<GKBase>() ?? window.gameObject.AddComponent<GKBase>();
            gkbase.UpdateOpacityRecursively(0);

            window.transform.localScale = new Vector3(0, 0, 1);
            window.Scale(0.4f).To(1, 1).OnComplete(onComplete).Start();
            gkbase.OpacityTo(1, 0.4f).IncludeChildren.Start();
        }
        
        public static void ScaleOut(GKWindow window, System.Action onComplete)
        {
            GKBase gkbase = window.gameObject.GetComponent<GKBase>() ?? window.gameObject.AddComponent<GKBase>();
            // Grows to twice its size while fading out. Nothing is reset here; ScaleUp sets its
            // own starting scale and opacity.
            window.Scale(0.4f).To(2, 2).OnComplete(onComplete).Start();
            gkbase.OpacityTo(0, 0.4f).IncludeChildren.Start();
        }
    }
    
    /// <summary>
    /// Enter runs before the animation starts. The animation must call the action it is given, or
    /// touches stay disabled.
    /// </summary>
    public virtual void Show(Action<GKWindow, Action> animation)
    {
        GKTouchManager.DisableAllTouches();
        Enter();
        animation(this, delegate(){ GKTouchManager.EnableAllTouches(); });
    }
    
    public virtual void Hide(Action<GKWindow, Action> animation)
    {
        GKTouchManager.DisableAllTouches();
        // Exit waits for the animation's callback, so the window stays visible while the animation
        // plays.
        animation(this, delegate()
                  {
                    Exit();
                    GKTouchManager.EnableAllTouches();
                  });
    }

    /// <summary>
    /// White 1x1 texture material shared by every fade and tinted through the object's color.
    /// </summary>
    static Material whiteMaterial;

    /// <summary>
    /// Builds the overlay only when the ref is null, so zPosition and color apply only on creation.
    /// The overlay goes under the first camera that renders this window's layer. Its size is in
    /// pixels at 100 per unit plus 2: a width of 4.8 gives 482 pixels, or 4.82 units.
    /// </summary>
    public GKObject CreateFade(ref GKObject fade, float zPosition, Color32 color)
    {
        if (fade == null)
        {
            if (whiteMaterial == null)
            {
                Texture2D white = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                white.SetPixel(0, 0, Color.white);
                white.Apply();

                whiteMaterial = new Material(Shader.Find("GameKit/Alpha Blended"));
                whiteMaterial.mainTexture = white;
            }

            foreach (Camera camera in Camera.allCameras)
            {
                if ((camera.cullingMask & (1 << gameObject.layer)) != 0)
                {
                    fade = GameKit.
                    CreateObject(camera.transform, "fade").
                    CreateSprite(whiteMaterial, (int) (GKResolutionManager.width * 100) + 2, (int) (GKResolutionManager.height * 100) + 2);
                    break;
                }
            }
            
            fade.gameObject.AddComponent<BoxCollider>();
            // Sets world position, so the overlay is centered on the world origin at the given
            // depth.
            fade.transform.position = new Vector3(0, 0, zPosition);
            fade.color = color;
        }

        return fade;
    }

	/// <summary>
	/// Enter and Exit must stay paired, because each Enter adds one ProcessKeys subscription and
	/// each Exit removes one.
	/// </summary>
	public virtual void Enter()
	{
		gameObject.SetActive(true);
        GKTouchManager.onProcessKeyboard += ProcessKeys;
	}
	
	public virtual void Exit()
	{
        GKTouchManager.onProcessKeyboard -= ProcessKeys;
        gameObject.SetActive(false);
		// An empty or null atlasGroup skips the unload.
		if (atlasGroup != null && atlasGroup.Length > 0) GKResources.UnloadAtlasGroup(atlasGroup);
	}
    
    /// <summary>
    /// Runs through the keyboard event while the window is entered. It is empty here, for
    /// subclasses to override.
    /// </summary>
    protected virtual void ProcessKeys()
    {}
    
    public class Argument
    {
        /// <summary>
        /// Slots by index. The array stays null until the first Set.
        /// </summary>
        object[] args;
        
        public Argument()
        {}
    
        public Argument(Argument arg)
        {
            if (arg != null && arg.args != null)
            {
                args = new object[arg.args.Length];
                Array.Copy(arg.args, args, args.Length);
            }
        }

        /// <summary>
        /// Keeps the given array itself, so later changes to that array show through this Argument.
        /// </summary>
        public Argument(params object[] args)
        {
            this.args = args;
        }

        public T Get<T>(int index = 0)
        {
            // Returns default(T) when the slot is missing, past the end or holds another type. For
            // example, Get<int>(3) on a two-slot argument gives 0.
            return args != null && args.Length > index && args[index] is T ? (T) args[index] : default(T);
        }

        public Argument Set(int index, object o)
        {
            // The first Set allocates at least 8 slots, and an index past the end grows the array
            // to index + 4. Set(2, x) on an empty argument makes 8 slots, then Set(10, y) grows it
            // to 14. Returns this so calls can chain.
            if (args == null) args = new object[Mathf.Max(index + 1, 8)];
            else if (args.Length <= index) Array.Resize(ref args, index + 4);
            args[index] = o;
            return this;
        }
    }
}
