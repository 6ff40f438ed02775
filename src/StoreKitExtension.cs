/*
 * Exposes a static price, buy and restore API over Google in-app billing events, keeping one
 * pending request in shared static fields. Each public call runs Init, which subscribes the
 * handlers once, starts billing from the app config node, and then calls Cancel, so any earlier
 * request completes and its callbacks are cleared before the new ones are stored. Every request
 * begins with an inventory query. The query handler chooses between restoring, pricing or
 * purchasing by which callbacks are set, and purchase events finish the request through Cancel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoreKitExtension {
	/// <summary>
	/// Guards the event subscriptions so repeated Init calls do not add each handler again and make
	/// it fire several times.
	/// </summary>
	private static bool initialized = false;

	public static void Init ()
	{
		if (!initialized) {
			initialized = true;
			// Only the billing-supported handler sets this true, so requests made before that
			// event arrives are dropped without calling any callback.
			available = false;
			GoogleIABManager.billingSupportedEvent += GIABbillingSupported;
			GoogleIABManager.billingNotSupportedEvent += GIABbillingNotSupported;
			
			GoogleIABManager.queryInventorySucceededEvent += GIABqueryInventorySucceeded;
			GoogleIABManager.queryInventoryFailedEvent += GIABqueryInventoryFailed;
			
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += GIABpurchaseCompleteAwaitingVerification;
			GoogleIABManager.purchaseSucceededEvent += GIABpurchaseSucceeded;
			GoogleIABManager.purchaseFailedEvent += GIABpurchaseFailed;
			
			GoogleIABManager.consumePurchaseSucceededEvent += GIABconsumePurchaseSucceeded;
			GoogleIABManager.consumePurchaseFailedEvent += GIABconsumePurchaseFailed;
			if (Ela.appNode ["googleiab"] != null) {
				GoogleIAB.init (Ela.appNode ["googleiab"]);
			}
		}
		// Because every request starts with Init, a new request ends any pending one, firing its
		// onComplete.
		Cancel ();
	}

	private static bool available;
	private static string productId;
	private static Action<string, string> onPrice;
	private static Action onPurchase;
	private static Action onComplete;
	private static Action<string> onFail;
	private static Action<string> onCancel;
	private static Action<string> onRestore;

	public static void GetPrice (string productId, Action<string, string> callback)
	{
		Debug.Log ("Request price: " + productId);
		Init ();
		if (available) {
			StoreKitExtension.productId = productId;
			StoreKitExtension.onPrice = callback;
			GoogleIAB.queryInventory (new string[]{ productId });
		}
	}

	public static void Buy (string productId, float timeout, Action onSuccess, Action<string> onFail, Action<string> onCancel, Action onComplete)
	{
		Init ();
		if (available) {
			StoreKitExtension.productId = productId;
			StoreKitExtension.onPurchase = onSuccess;
			StoreKitExtension.onFail = onFail;
			StoreKitExtension.onCancel = onCancel;
			StoreKitExtension.onComplete = onComplete;
			GoogleIAB.queryInventory (new string[]{ productId });
			// The tag lets Cancel stop this timer, so it only acts if the request is still pending
			// after timeout seconds.
			GKTween.Delay (timeout, () => {
				if (onComplete != null) {
					Cancel ();
					onComplete ();
				}
			}).Tags ("StoreKitExtension-Timeout").Start ();
		}
	}

	public static void RestorePurchases (Action<string> onRestore, Action<string> onFail, Action onComplete)
	{
		Init ();
		if (available) {
			StoreKitExtension.onFail = onFail;
			StoreKitExtension.onRestore = onRestore;
			StoreKitExtension.onComplete = onComplete;
			// An empty product list still returns owned purchases, and the query handler
			// recognises the restore case by onRestore being set.
			GoogleIAB.queryInventory (new string[0]);
		}
	}

	public static void Cancel ()
	{
		// Each path that ends a request goes through here, so onComplete is called before the
		// state is cleared.
		GKTween.Stop ("StoreKitExtension-Timeout");
		if (onComplete != null) {
			onComplete ();
		}
		productId = null;
		onPrice = null;
		onPurchase = null;
		onFail = null;
		onCancel = null;
		onComplete = null;
		onRestore = null;
	}


	// EVENT HANDLERS	
	
	private static void GIABbillingSupported ()
	{
		Debug.Log ("billingSupportedEvent");
		available = true;
	}
	
	private static void GIABbillingNotSupported (string error)
	{
		Debug.Log ("billingNotSupportedEvent: " + error);
		available = false;
	}
	
	private static void GIABqueryInventorySucceeded (List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
	{
		Debug.Log ("queryInventorySucceededEvent");
		// Only purchases in the Purchased state are reported, one onRestore call per product.
		if (onRestore != null) {
			foreach (GooglePurchase purchase in purchases) {
				if (!(purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased)) {
					continue;
				}
				onRestore (purchase.productId);
			}
			Cancel ();
			return;
		}
		foreach (GoogleSkuInfo sku in skus) {
			if (!(sku.productId == productId)) {
				continue;
			}
			Debug.Log ("AmazinIAPProductListReceived: " + sku);
			string localizedPrice;
			float price;
			// A price below 50 gets two decimals and anything else gets one, so "4.99" gives
			// "4.99" and "99" gives "99.0". The currency is always "$", and onPrice is cleared so
			// it fires once.
			if (onPrice != null && float.TryParse (sku.price, out price)) {
				if (price < 50) {
					localizedPrice = string.Format ("{0:0.00}", price);
				} else {
					localizedPrice = string.Format ("{0:0.0}", price);
				}
				onPrice ("$", localizedPrice);
				onPrice = null;
			}
			// Buying starts only after the product is found, and the early return keeps the
			// callbacks for the purchase events.
			if (onPurchase != null) {
				GoogleIAB.purchaseProduct(sku.productId);
			}
			return;
		}
		// A missing product reports failure only for Buy, since GetPrice has no failure callback.
		if (onPrice == null && onFail != null) {
			onFail ("Product not found!");
		}
		Cancel ();
	}

	private static void GIABqueryInventoryFailed (string error)
	{
		Debug.Log ("queryInventoryFailedEvent: " + error);
		if (onFail != null) {
			onFail ("Something went wrong!");
		}
		Cancel ();
	}
	
	
	
	private static void GIABpurchaseCompleteAwaitingVerification (string purchaseData, string signature)
	{
		Debug.Log ("purchaseCompleteAwaitingVerificationEvent. purchaseData: " + purchaseData + ", signature: " + signature);
	}
	
	private static void GIABpurchaseSucceeded (GooglePurchase purchase)
	{
		Debug.Log ("purchaseSucceededEvent: " + purchase);
		if (onRestore != null) {
			onRestore (purchase.productId);
		}
		if (onPurchase != null) {
			onPurchase ();
			Cancel ();
		}
	}
	
	private static void GIABpurchaseFailed (string error)
	{
		Debug.Log ("purchaseFailedEvent: " + error);
		// State is reset only when a failure callback is set.
		if (onFail != null) {
			onFail (error);
			Cancel ();
		}
	}
	
	
	
	
	private static void GIABconsumePurchaseSucceeded (GooglePurchase purchase)
	{
		Debug.Log ("consumePurchaseSucceededEvent: " + purchase);
	}
	
	private static void GIABconsumePurchaseFailed (string error)
	{
		Debug.Log ("consumePurchaseFailedEvent: " + error);
	}


}
