/*
 * Shows the store of bundles in a vertical swipe box and opens BundleWindow with the tapped
 * bundle. Covers are built on Enter, rebuilt after each Main.onUpdate while the window is active,
 * and destroyed on Exit; the restore button is wired but deactivated.
 */
using UnityEngine;

public class StoreWindow : GKWindow
{
    public MainWindow mainWindow;
    public BundleWindow bundleWindow;
    public GKBase backButton;
    public GKBase restoreButton;
    public GKSwipeBox verticalSwipeBox;

    void Awake()
    {
        backButton.onTap += (sender_, x, y) =>
        {
            SwitchBack(Switch.Fade);
        };
        restoreButton.onTap += (sender_, x, y) =>
        {
            GameMisc.RestorePurchases(this);
        };
        restoreButton.gameObject.SetActive(false);

        Main.onUpdate += () =>
        {
            if (gameObject.activeSelf)
            {
                GameKit.DestroyChildren(verticalSwipeBox);
                // The rebuild waits 0.01 seconds after the old covers are destroyed.
                this.Delay(0.01F, CreateCovers).Start();
            }
        };
    }

    public override void Enter()
    {
        // The checkpoint is recorded before base.Enter, and the window moves down 0.2 * Main.scale
        // while the status bar is visible.
        AdsPlugins.Checkpoint("store opened");
        base.Enter();
        transform.localPosition = new Vector3(0, Main.statusBarVisible ? -0.2F * Main.scale : 0, 0);
        CreateCovers();
    }

    public override void Exit()
    {
        base.Exit();
        GameKit.DestroyChildren(verticalSwipeBox);
    }

    void CreateCovers()
    {
        Bundle.CreateBundlesStore(verticalSwipeBox, bundle =>
        {
            SwitchTo(bundleWindow, Switch.Fade, argumentCopy.Set(0, bundle));
        });
    }

    protected override void ProcessKeys()
    {
        base.ProcessKeys();

        if (Input.GetKeyUp(KeyCode.Escape))
        {
            SwitchBack(Switch.Fade);
        }
    }
}
