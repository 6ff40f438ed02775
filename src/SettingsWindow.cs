/*
 * Settings screen: the music and sound toggles write the global mute flags, and the back button or
 * Escape returns with a downward move. The gift, help, support and more-games buttons are wired
 * but deactivated in Awake.
 */
using UnityEngine;

public class SettingsWindow : GKWindow
{
    public MainWindow mainWindow;
    public Jigsaw jigsaw;
    public GKBase backButton;
    public GKBase musicButton;
    public GKBase soundsButton;
    public GKBase giftButton;
    public GKBase helpButton;
    public GKBase supportButton;
    public GKBase moreGamesButton;

    void Awake()
    {
        giftButton.gameObject.SetActive(false);
        helpButton.gameObject.SetActive(false);
        supportButton.gameObject.SetActive(false);
        moreGamesButton.gameObject.SetActive(false);
        
        backButton.onTap += (sender_, x, y) =>
        {
            SwitchBack(Switch.MoveDown);
        };
        musicButton.onFingerDown += (sender_, finger, position) =>
        {
            // The 0.1 second delay lets the button change its toggle state before it is read;
            // state 1 means muted.
            this.Delay(0.1F, () => GKMusic.globalMute = musicButton.GetComponent<GKButton>().toggleCurrentState == 1).Start();
        };
        soundsButton.onFingerDown += (sender_, finger, position) =>
        {
            this.Delay(0.1F, () => GKSounds.globalMute = soundsButton.GetComponent<GKButton>().toggleCurrentState == 1).Start();
        };
		giftButton.onTap += (sender_, x, y) =>
         {
            Application.OpenURL(Ela.appNode["itunesurl"]);
         };
		helpButton.onTap += (sender_, x, y) =>
         {
            Application.OpenURL(Ela.appNode["feedback_url"]);
         };
		supportButton.onTap += (sender_, x, y) =>
         {
            // The email body carries the app version from Ela.appNode, plus the device model and
            // operating system.
            EtceteraAndroid.showEmailComposer("support@puzzles.example", "Jigsaw Puzzle feedback", "\n\nVersion: " + Ela.appNode["version"] + "\r\nDevice: " + SystemInfo.deviceModel + "\r\nOS: " + SystemInfo.operatingSystem, false);
         };
        moreGamesButton.onTap += (sender, x, y) =>
        {
            // The status bar is hidden while more apps are shown and restored by the onMoreApps
            // handler below on a failure to load, dismiss, close or click.
            GKBinding.SetStatusBarHidden(true, GKBinding.Animation.Slide);
            AdsPlugins.ShowMoreApps();
        };
        
        AdsPlugins.onMoreApps += (plugin, action) =>
        {
            if (action == "FailToLoad" || action == "Dismiss" || action == "Close" || action == "Click")
            {
                GKBinding.SetStatusBarHidden(false, GKBinding.Animation.Slide);
            }
        };
    }
    
    public override void Enter()
    {
        // Toggle states are set from the current mute flags before base.Enter so that the buttons
        // match them.
        musicButton.GetComponent<GKButton>().toggleCurrentState = GKMusic.globalMute ? 1 : 0;
		soundsButton.GetComponent<GKButton>().toggleCurrentState = GKSounds.globalMute ? 1 : 0;
        base.Enter();
    }

	protected override void ProcessKeys()
	{
		base.ProcessKeys();
		
		if (Input.GetKeyUp(KeyCode.Escape))
		{
		    SwitchBack(Switch.MoveDown);
		}
	}
}
