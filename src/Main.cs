/*
 * Boots the app and holds shared state as statics: collections, bundles and screen-based scales
 * that other classes read. Awake initialises the bindings, prefs, remote data and store, builds
 * collections and bundles, and sets the scales. When remote data changes, Updated rebuilds them on
 * a background thread, swaps them in on completion and raises onUpdate. The Start coroutine sets
 * up ads, analytics and crash report text over later frames, then schedules a local notification.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Main : MonoBehaviour
{
	public const string BUILD_VERSION = "0.3";
	
	public static Main instance;
	
	public static Dictionary<int, Collection> collections;
	public static List<Collection> imageCollections;
	public static List<Collection> shapeCollections;
	
	public static Bundle[] bundles;
	public static Bundle defaultBundle;
	
	public static float scale = 1;
	public static float previewScale = 1;
	public static float swipeboxWidth = 7;
	
	public static float bannerSize;
	public static bool bannerVisible;
	public static bool statusBarVisible = true;
	
	public GKMusic endgameMusic;
	
	/// <summary>
	/// Raised after Updated has swapped in refreshed collections and bundles, so listeners can
	/// rebuild views from the new data.
	/// </summary>
	public static event System.Action onUpdate;
	
	void Awake()
	{
		print(Application.persistentDataPath);
		print(Application.temporaryCachePath);
		
		GKBinding.Init();
		
		if (GamePrefs.isPremium) PlayerPrefs.SetInt("product-com.quabeno.ultimatejigsaw.premium-paid", 1);
		
		instance = this;
		GamePrefs.Init();
		
		// Updated is registered as the callback for changed remote data.
		Ela.Init(Updated);
		
		StoreKitExtension.Init();
		Bundle.Init(Application.persistentDataPath, out collections, out bundles, out defaultBundle);
		
		statusBarVisible = GKResolutionManager.isiPad;
		GKBinding.SetStatusBarHidden(!statusBarVisible, GKBinding.Animation.Slide);
		
		GKBinding.SetWindowTitle(Ela.appNode["display_name"]);
		GKResolutionManager.Init();
		
		AdsPlugins.onRemoveAdsTap += () =>
		{
			string upgradeInApp = Ela.appNode["upgrade_inapp_purchase_id"];
			if (upgradeInApp == null || upgradeInApp.Length == 0) return;
			
			AlertWindow.ShowProgress("Connecting...");
			// Errors and cancels are ignored, and the last callback hides the progress shown
			// above.
			StoreKitExtension.Buy(upgradeInApp, 10, () =>
			{
				GamePrefs.isAdsRemoved = true;
				PlayerPrefs.Save();
				
				GKSounds.PlaySound("upgrade completed");
				
				AdsPlugins.Checkpoint("remove ads purchased", string.Empty);
			}, (error) =>
			{
			}, (error) =>
			{
			}, () =>
			{
				AlertWindow.HideProgress();
			});
		};
		
		AdsPlugins.AdsEnabled = !(GamePrefs.isPremium || GamePrefs.isAdsRemoved);
		// XOR flips one plugin's bit, so a second run would turn it back on.
		AdsPlugins.pluginsMask ^= AdsPlugins.Plugins.Playhaven;
		
		scale = GKResolutionManager.width > 19 ? 2 : 1;
		
		// Below height 7 the value is 0.8. On retina it is 2 above height 15 and 1.7 otherwise,
		// and elsewhere it is 1. An exact 14.4 by 9 screen then overrides it to 1.2.
		previewScale = GKResolutionManager.height < 7 ? 0.8f : (GKResolutionManager.isRetina ? (GKResolutionManager.height > 15 ? 2 : 1.7f) : 1);
		if (GKResolutionManager.width == 14.4f && GKResolutionManager.height == 9) previewScale = 1.2f;
		
		// For example, width 12 gives 8.75, while 10 or 20 gives 7.
		swipeboxWidth = GKResolutionManager.width < 11 || GKResolutionManager.width > 19 ? 7 : 8.75f;
	}
	
	private void Updated()
	{
		// Results go into locals, so the live statics stay unchanged while the background work
		// runs.
		Dictionary<int, Collection> collections = null;
		Bundle[] bundles = null;
		Bundle defaultBundle = null;
		
		print("UPDATING");
		
		string persistentDataPath = Application.persistentDataPath;
		GKThread.Run(() =>
		{
			Bundle.Init(persistentDataPath, out collections, out bundles, out defaultBundle);
		}).OnComplete(() =>
		{
			print("UPDATED");
			
			// Old resources tagged collections and each old collection's textures are released
			// before the references are replaced.
			GKResources.Unload("collections");
			
			if (Main.collections != null)
			{
				foreach (var collection in Main.collections.Values)
				{
					collection.Unload();
				}
			}
			
			Main.collections = collections;
			Main.bundles = bundles;
			Main.defaultBundle = defaultBundle;
			// Downloaded state is recomputed for the new objects before listeners run.
			Bundle.UpdateDownloadedCollections();
			
			if (Main.onUpdate != null) Main.onUpdate();
		}).Start();
	}
	
	IEnumerator Start()
	{
		// 604800 seconds, i.e. seven days, before unused cached downloads expire.
		Caching.expirationDelay = 604800;
		
		AdsPlugins.InitInMainThread(Ela.appNode.data);
		yield return null;
		
		string[] stats = new string[] {"version", Ela.appNode["version"] + " min: " + Ela.appNode["minversion"] + " build: " + BUILD_VERSION,
										"platform", Application.platform.ToString(),
										"deviceModel", GKBinding.GetDeviceModel() + " " + SystemInfo.graphicsDeviceName + " " + Screen.width + "x" + Screen.height + " dpi:" + GKResolutionManager.dpi,
										"graphicsDeviceVersion", SystemInfo.graphicsDeviceVersion,
										"operatingSystem", SystemInfo.operatingSystem,
										"genuine", GamePrefs.genuine,
										"jailbroken", (GKBinding.IsJailBroken() ? "Yes" : "No"),
										};
		
		CrashReporter.title = "Crash Report from " + Ela.appNode["title"] + " " + Ela.appNode["version"] + "/" + Ela.appNode["minversion"];
		CrashReporter.text = "build: " + BUILD_VERSION + ", device: " + SystemInfo.deviceModel + " (" + SystemInfo.operatingSystem + ") " + Screen.width + "x" + Screen.height;
		
		// Ad setup and the launch checkpoint run off the main thread. The fullscreen ad and bottom
		// banner wait for completion.
		GKThread.Run(() =>
		{
			GKBindingManager.onApplicationDidBecomeActive += () =>
			{
				AdsPlugins.LoadFullscreen("resume");
				AdsPlugins.ShowFullscreen();
			};
			AdsPlugins.Init(Ela.appNode.data);
			
			AdsPlugins.UpdateSettings(GKJSON.JsonDecode(Ela.settings["ad_settings"]));
			
			AdsPlugins.Checkpoint("launched", stats);
		}).OnComplete(() =>
		{
			AdsPlugins.LoadFullscreen("launch");
			AdsPlugins.ShowFullscreen();
			AdsPlugins.ShowBanner(AdsPlugins.BOTTOM_CENTER, false);
		}).Start();
		
		// local notifications
		yield return null;
		Cerebro.Init(Ela.appNode["identifier"]);
		Cerebro.ScheduleLocalNotification("Would you like to solve a new jigsaw puzzle now?", 72);
	}
}
