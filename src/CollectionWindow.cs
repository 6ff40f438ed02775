/*
 * Shows one collection's detail page: its cover, title, description, a swipe box of previews, and
 * a button row showing whether it must be bought, unlocked, downloaded or reset. The collection
 * arrives in argument slot 0 at Enter and is cleared at Exit. InitButtons recomputes the visible
 * buttons whenever state changes, and LateUpdate copies download progress into the text that
 * InitButtons chose. Download and BuyCollection redirect to each other based on isPaid, so buttons
 * and preview taps end in either a purchase or a download.
 */
using UnityEngine;

public class CollectionWindow : GKWindow {
	public BundleWindow bundleWindow;
	public ShapeSelectWindow shapeSelectWindow;

	public GKBase coverWrapper;
	public GKBase backButton;
	public GKSwipeBox swipebox;
	public GKText title;
	public GKText description;
	public GKBase buttons;
	public GKBase buyButton, downloadButton, learnMoreButton, resetButton, upgradeButton;
	public GKBase downloadProgress, upgradeProgress, buyProgress;
	public GKText downloadText, upgradeText, buyProgressText, buyText, unlockText;

	GKBase cover;
	GKText progressText;
	Collection collection;

	void Awake () {
		backButton.onTap += (a, b, c) => SwitchBack(Switch.Fade);
		buyButton.onTap += (a, b, c) => BuyCollection();
		downloadButton.onTap += (a, b, c) => Download();
		learnMoreButton.onTap += (a, b, c) => EtceteraAndroid.showCustomWebView(collection.moreInfoUrl, true, false);
		
		// Reset drops the collection from the music player and marks it not downloaded, then
		// refreshes the downloaded list and the buttons.
		resetButton.onTap += (a, b, c) => {
			GameRefs.instance.musicPlayer.RemoveCollection(collection);
			collection.isDownloaded = false;
			Bundle.UpdateDownloadedCollections();
			InitButtons();
		};
		
		// Download is passed to the bundle unlock as its first callback.
		upgradeButton.onTap += (a, b, c) => bundleWindow.Unlock(Download, null);
	}
	
	/// <summary>
	/// progressText is non-null only while InitButtons shows a progress bar. Once isDownloading
	/// turns false, a single InitButtons call sets it back to null and the polling stops.
	/// </summary>
	void LateUpdate () {
		if (collection != null && progressText != null) {
			if (collection.isDownloading) progressText.text = collection.downloadProgress + "%";
			else InitButtons();
		}
	}
	
	public override void Enter () {
		AdsPlugins.HideBanner();
		
		// The collection comes from argument slot 0, as set by the bundle menu.
		collection = argument.Get<Collection>(0);
		swipebox.SetPosition(0f, swipebox.transform.localPosition.y);
		title.text = collection.title;
		description.text = collection.description;
		cover = collection.CreateCover(coverWrapper, -1, null);
		cover.transform.localPosition = new Vector3(0f, 0f, -0.01f);
		cover.transform.localScale = new Vector3(0.79f, 0.81f, 1f);
		
		base.Enter();
		
		transform.localPosition = new Vector3(0f, Main.statusBarVisible ? -0.2f * Main.scale : 0f, 0f);
		
		AdsPlugins.Checkpoint("collection opened", "title", collection.title, "id", collection.productId, "isPurchased", collection.isPaid ? "yes" : "no");
		
		// A price is requested only for unpaid, undownloaded collections with a usable product id
		// (not null, empty or "none"). The callback checks collection because Exit may have
		// cleared it before the store answers. The price is also kept on the collection so that
		// InitButtons can show it later.
		if (!collection.isPaid && !collection.isDownloaded && collection.productId != null && collection.productId.Length > 0 && collection.productId != "none") {
			StoreKitExtension.GetPrice(collection.productId, delegate(string currency, string price) {
				if (collection != null) {
					buyText.text = "Purchase " + (collection.price = price);
				}
			});
		}
		
		GameMisc.CreatePreviews(swipebox, collection, OnTapPreview);
		
		InitButtons();
	}
	
	public override void Exit () {
		AdsPlugins.ShowBanner(AdsPlugins.BOTTOM_CENTER, false);
		GameKit.DestroyChildren(swipebox);
		Destroy(cover.gameObject);
		collection.UnloadPreviews();
		// Clearing collection and progressText stops LateUpdate and makes a late price callback do
		// nothing.
		collection = null;
		progressText = null;
		base.Exit();
		GKResources.Unload("collections-previews");
	}
	
	void InitButtons () {
		// Every child of the button row is hidden first; the branches below then turn on at most
		// one action or progress element for the current state.
		foreach (Transform t in buttons.transform) t.gameObject.SetActive(false);
		progressText = null;
		
		// A paid, downloaded collection shows only the reset button, and only when it loads on
		// demand.
		if (collection.isPaid && collection.isDownloaded) {
			if (collection.loadOnDemand) resetButton.gameObject.SetActive(true);
		}
		else {
			if (collection.isDownloading) {
				// Free and premium downloads use the download progress bar; bought ones use the
				// buy progress bar.
				if (collection.isFree || collection.isPremium) {
					downloadProgress.gameObject.SetActive(true);
					progressText = downloadText;
				}
				else {
					buyProgress.gameObject.SetActive(true);
					progressText = buyProgressText;
				}
				progressText.text = "0%";
			}
			else {
				unlockText.text = string.Empty;
				buyText.text = string.Empty;
				
				// Premium collections download directly once the player is premium; otherwise they
				// show the upgrade button, labelled with the bundle price or "Unlock".
				if (collection.isFree || collection.isPaid || (collection.isPremium && GamePrefs.isPremium)) downloadButton.gameObject.SetActive(true);
				else if (collection.isPremium) {
					unlockText.text = collection.bundle.price ?? "Unlock";
					upgradeButton.gameObject.SetActive(true);
				}
				else {
					buyButton.gameObject.SetActive(true);
					buyText.text = collection.price == null ? "Purchase" : "Purchase " + collection.price;
				}
			}
		}
		
		learnMoreButton.gameObject.SetActive(collection.moreInfoUrl != null && collection.moreInfoUrl.IndexOf("http://") == 0);
	}
	
	void OnTapPreview (Collection c, int index, GKWindow.Argument arg) {
		// Tapping a preview of a downloaded collection opens a game only for image or shape
		// collections. For a collection not yet downloaded, it starts a purchase unless a download
		// is running with its progress shown.
		if (c.isDownloaded) {
			if (c.isImagesCollection || c.isShapesCollection) GameMisc.OnPreviewTap(this, c, index, arg);
		}
		else if (progressText == null || !c.isDownloading) BuyCollection();
	}
	
	void Download () {
		// An unpaid collection is routed to the purchase flow. BuyCollection sends a paid one back
		// here, and its success callback sets isPaid before calling Download, so the purchase path
		// reaches the download.
		if (!collection.isPaid) {
			BuyCollection();
			return;
		}

		// A fullscreen ad is loaded and shown before the download starts; InitButtons then
		// rebuilds the buttons for the new state.
		AdsPlugins.LoadFullscreen("download");
		AdsPlugins.ShowFullscreen();
		
		collection.Download();
		InitButtons();
	}

	void BuyCollection () {
		if (collection.isPaid) {
			Download();
			return;
		}
		
		AlertWindow.ShowProgress("Connecting...");
		
		StoreKitExtension.Buy(
			collection.productId,
			60f,
			delegate {
				collection.isPaid = true;
				// PlayerPrefs.Save flushes preferences right after the paid flag is set and before
				// the download begins.
				PlayerPrefs.Save();
				GKSounds.PlaySound("Purchase successful", 0f);
				Download();
				AdsPlugins.Checkpoint("collection purchased", "title", collection.title, "id", collection.productId, "deviceModel", GKBinding.GetDeviceModel() + " " + SystemInfo.graphicsDeviceName + " " + Screen.width + "x" + Screen.height + " dpi:" + GKResolutionManager.dpi, "genuine", GamePrefs.genuine, "jailbroken", GKBinding.IsJailBroken() ? "Yes" : "No");
			},
			delegate(string error) {
				AlertWindow.ShowError("Failed!", error, "Close", null, null, null);
			},
			delegate(string cancel) {
				AdsPlugins.Checkpoint("collection purchase canceled", "title", collection.title, "id", collection.productId);
			},
			delegate {
				// The last callback hides the "Connecting..." alert opened above.
				AlertWindow.HideProgress();
			}
		);
	}

	protected override void ProcessKeys () {
		base.ProcessKeys();
		if (Input.GetKeyUp (KeyCode.Escape)) {
			SwitchBack(Switch.Fade);
		}
	}
}
