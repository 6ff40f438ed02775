/*
 * Shows one bundle's store page: title, price, an optional description block with an unlock
 * control, and a vertical swipe box filled with the bundle's collections. Enter takes the bundle
 * from argument slot 0 and lays out the page, and Exit empties the list. A tapped collection opens
 * the collection window. Either unlock control starts a purchase, and success marks the bundle
 * paid and hides both controls.
 */
using UnityEngine;

public class BundleWindow : GKWindow
{
	public MainWindow mainWindow;
	public CollectionWindow collectionWindow;
	
	public GKBase backButton;
	public GKBase unlockButton;
	public GKSwipeBox verticalSwipeBox;
	public GKText titleText;
	public GKText descriptionText;
	public GKText priceText;
	public GKBase description;
	public GKBase unlock;
	
	/// <summary>
	/// Set again on each Enter, and read later by the update handler and by the purchase callbacks.
	/// </summary>
	[System.NonSerialized]
	public Bundle bundle;
	
	void Awake()
	{
		backButton.onTap += (a, b, c) =>
		{
			SwitchBack(Switch.Fade);
		};
		
		unlock.onTap += (a, b, c) =>
		{
			Unlock();
		};
		
		unlockButton.onTap += (a, b, c) =>
		{
			Unlock();
		};
		
		// Subscribed once in Awake. When shared data is refreshed while this window is active, the
		// list is emptied at once and then rebuilt after a 0.01 delay rather than in the same
		// call.
		Main.onUpdate += () =>
		{
			if (gameObject.activeSelf && bundle != null)
			{
				GameKit.DestroyChildren(verticalSwipeBox);
				GKTweenExtension.Delay(this, 0.01f, () =>
				{
					bundle.CreateStore(verticalSwipeBox, OnCollectionTap);
				}).Start();
			}
		};
	}
	
	public override void Enter()
	{
		base.Enter();
		
		// Moves the page down by 0.2 times the scale while the status bar is shown, e.g. 0.4 when
		// scale is 2.
		transform.localPosition = new Vector3(0, Main.statusBarVisible ? -0.2f * Main.scale : 0);
		
		bundle = argument.Get<Bundle>(0);
		titleText.text = bundle.title;
		priceText.text = bundle.price != null ? bundle.price : "Unlock";
		
		// A description of one character or less counts as none, so the block is hidden and the
		// lower scroll limit becomes 0.
		if (bundle.description != null && bundle.description.Length > 1)
		{
			// Requests a price only when none is stored, the bundle is neither free nor paid, and
			// it has a real product id. The reply is also written into bundle.price, so later
			// visits skip the request.
			if (!bundle.isFree && !bundle.isPaid && bundle.price == null && bundle.productId != null && bundle.productId != "none")
				StoreKitExtension.GetPrice(bundle.productId, (currency, price) =>
				{
					if (bundle != null) priceText.text = bundle.price = price;
				});
			
			description.gameObject.SetActive(true);
			verticalSwipeBox.minimumPosition.y = -0.53f * Main.scale;
			descriptionText.text = bundle.description;
			descriptionText.UpdateMesh();
			
			// Puts the unlock control past the right edge of the centred text: half the text
			// width, plus 0.25, plus 0.5 times the scale.
			unlock.transform.localPosition = new Vector3(descriptionText.mesh.bounds.size.x / 2 + 0.25f + 0.5f * Main.scale, 0, -0.01f);
			
			if (verticalSwipeBox.transform.localPosition.y < 0.5f) verticalSwipeBox.SetPosition(0, verticalSwipeBox.minimumPosition.y);
		}
		else
		{
			description.gameObject.SetActive(false);
			verticalSwipeBox.minimumPosition.y = 0;
		}
		verticalSwipeBox.AdjustPosition();
		
		unlockButton.gameObject.SetActive(!bundle.isPaid);
		unlock.gameObject.SetActive(!bundle.isPaid);
		int collectionsCount = bundle.CreateStore(verticalSwipeBox, OnCollectionTap);
		
		// When a description is shown and there are at most two collections, the upper scroll
		// limit is lowered by the same 0.53 times scale.
		if (description.gameObject.activeSelf && collectionsCount <= 2)
		{
			verticalSwipeBox.maximumPosition.y -= 0.53f * Main.scale;
		}
		
		AdsPlugins.Checkpoint("bundle opened", new string[] {"id", bundle.productId ?? string.Empty,
															"title",bundle.title,
															"isPaid", (bundle.isFree ? "free" : (bundle.isPaid ? "yes" : "no"))});
	}
	
	public override void Exit()
	{
		base.Exit();
		GameKit.DestroyChildren(verticalSwipeBox);
	}
	
	void OnCollectionTap(Collection collection)
	{
		SwitchTo(collectionWindow, Switch.Fade, argumentCopy.Set(0, collection));
	}
	
	public void Unlock(System.Action onSuccess = null, System.Action onFail = null)
	{
		AlertWindow.ShowProgress("Connecting...");
		// On success, the bundle and the ad-removal flag are saved as paid. Error and cancel both
		// call onFail, but only an error shows an alert. The last callback hides the progress
		// shown above.
		StoreKitExtension.Buy(bundle.productId, 60, () =>
		{
			bundle.isPaid = true;
			
			GamePrefs.isAdsRemoved = true;
			PlayerPrefs.Save();
			
			GKSounds.PlaySound("upgrade completed");
			
			unlock.gameObject.SetActive(false);
			unlockButton.gameObject.SetActive(false);
			
			if (onSuccess != null) onSuccess();
			
			AdsPlugins.Checkpoint("bundle purchased", new string[] {"title", bundle.title,
																	"id", bundle.productId,
																	"deviceModel", GKBinding.GetDeviceModel() + " " + SystemInfo.graphicsDeviceName + " " + Screen.width + "x" + Screen.height + " dpi:" + GKResolutionManager.dpi,
																	"genuine", GamePrefs.genuine,
																	"jailbroken", (GKBinding.IsJailBroken() ? "Yes" : "No"),
																	});
		}, error =>
		{
			AlertWindow.ShowError("Failed!", error, "Close");
			if (onFail != null) onFail();
		}, cancel =>
		{
			if (onFail != null) onFail();
			AdsPlugins.Checkpoint("bundle purchase canceled", new string[] {"title",bundle.title, "id",bundle.productId});
		}, () =>
		{
			AlertWindow.HideProgress();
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
