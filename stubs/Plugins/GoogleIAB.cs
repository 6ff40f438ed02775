// Stands in for the Google in-app billing plugin (GoogleIAB, GoogleIABManager, GooglePurchase,
// GoogleSkuInfo). Billing here is unpaid: it is supported, lists the asked products with the
// prices of its own catalog below, fails every purchase, and a restore finds no purchases.
// Like the device plugin it answers later, through UnitySendMessage to the GoogleIABManager object.
using System;
using System.Collections.Generic;
using UnityEngine;
using com.unity3d.player;

public class GoogleIAB {
	static readonly Dictionary<string, string> catalog = new Dictionary<string, string> {
		{ "upgrade", "2.99" }, { "bundle_paid", "1.99" }, { "collection_paid", "0.99" }
	};
	public const string defaultPrice = "0.99";
	// Products that count as bought. Only tests add to it; the game never writes it.
	public static List<string> testPaidSkus = new List<string>();
	static GoogleIABManager manager;

	static void Send(string method, string arg) {
		if (manager == null) {
			var go = new GameObject("GoogleIABManager");
			UnityEngine.Object.DontDestroyOnLoad(go);
			manager = go.AddComponent<GoogleIABManager>();
		}
		UnityPlayer.UnitySendMessage("GoogleIABManager", method, arg);
	}

	public static void init(string publicKey) {
		Debug.Log("GoogleIAB: init");
		Send("billingSupported", "");
	}

	public static void queryInventory(string[] skus) {
		Debug.Log("GoogleIAB: query inventory [" + string.Join(", ", skus) + "]");
		Send("queryInventorySucceeded", string.Join("\n", skus));
	}

	public static void purchaseProduct(string sku) {
		Debug.Log("GoogleIAB: purchase " + sku);
		if (testPaidSkus.Contains(sku)) {
			Send("purchaseSucceeded", sku);
		} else {
			Send("purchaseFailed", "The purchase of " + sku + " failed: this store takes no payments.");
		}
	}

	internal static string Price(string sku) {
		string price;
		return catalog.TryGetValue(sku, out price) ? price : defaultPrice;
	}
}

public class GoogleIABManager : MonoBehaviour {
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	public void billingSupported(string empty) {
		if (billingSupportedEvent != null) billingSupportedEvent();
	}

	public void queryInventorySucceeded(string skus) {
		// Owned purchases come back whatever was asked, as on the device.
		var purchases = GoogleIAB.testPaidSkus.ConvertAll(s => new GooglePurchase { productId = s, purchaseState = GooglePurchase.GooglePurchaseState.Purchased });
		var infos = new List<GoogleSkuInfo>();
		foreach (var s in skus.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
			infos.Add(new GoogleSkuInfo { productId = s, price = GoogleIAB.Price(s) });
		}
		if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, infos);
	}

	public void purchaseSucceeded(string sku) {
		if (purchaseSucceededEvent != null) purchaseSucceededEvent(new GooglePurchase { productId = sku, purchaseState = GooglePurchase.GooglePurchaseState.Purchased });
	}

	public void purchaseFailed(string error) {
		if (purchaseFailedEvent != null) purchaseFailedEvent(error);
	}
}

public class GooglePurchase {
	public enum GooglePurchaseState { Purchased, Canceled, Refunded }
	public string productId;
	public GooglePurchaseState purchaseState;

	public override string ToString() {
		return productId + " " + purchaseState;
	}
}

public class GoogleSkuInfo {
	public string productId;
	public string price;

	public override string ToString() {
		return productId + " " + price;
	}
}
