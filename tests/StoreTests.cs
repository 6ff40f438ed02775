/*
 * Walks the store through the player process: bundles, collections, failed purchases, downloads,
 * reset and the music player. It then checks, in this process, the paid and downloaded flags and
 * the GKResources loaders behind them. Player runs are judged by what `screen` printed, read
 * through Texts and Count, and by the data folder afterwards. DataWithContent seeds a folder with
 * the served content after an edit, so a run can be sent to another server address. The in-process
 * facts start the engine first and use ids, cache files and preference keys of their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using static PlayerSession;

// J17-J19, J22: the store, purchases, downloads and the music player; and the paid and downloaded
// states and GKResources loaders they rest on. Covers sit at fixed spots of the 1024x768 screen.
public class StoreTests
{
	/// <summary>
	/// Opens the store from the main menu once the menu has settled.
	/// </summary>
	const string Store = "wait 2; tap MainWindow/morePuzzlesButton; wait 1; ";
	/// <summary>
	/// The three bundle covers sit on the row at y 603, at x 337, 512 and 687.
	/// </summary>
	const string Masterpieces = "tap 337,603; wait 1; ", Animals = "tap 512,603; wait 1; ", Music = "tap 687,603; wait 1; ";
	/// <summary>
	/// The first collection of a bundle sits at 162,521. Close dismisses an alert with its left
	/// button.
	/// </summary>
	const string FirstCollection = "tap 162,521; wait 1; ", Close = "tap AlertWindow/window/buttons/leftButton; wait 1; ";
	const string Download = "tap CollectionWindow/buttons/downloadButton; ";

	// The texts that a path showed, one per `screen` that listed it, in order.
	static string[] Texts(string output, string path)
	{
		// Takes the text after the first quote and removes the trailing one. Only lines for the
		// path are kept, so the array lines up with the screens that listed it.
		return output.Split('\n').Where(l => l.StartsWith(path + " [")).Select(l => l.Substring(l.IndexOf('"') + 1).TrimEnd('"')).ToArray();
	}

	// A data folder whose cached server content is the served one, changed by edit.
	static string DataWithContent(Func<string, string> edit)
	{
		// Climbs parent folders from the test binaries until one holds stubs/server.
		string data = PlayerSession.NewData(), dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName;
		while (!Directory.Exists(Path.Combine(dir, "stubs/server"))) dir = Path.GetDirectoryName(dir);
		Directory.CreateDirectory(Path.Combine(data, "cache"));
		// The player then reads its server content from this cached copy instead of fetching it.
		File.WriteAllText(Path.Combine(data, "cache/app_1.json"), edit(File.ReadAllText(Path.Combine(dir, "stubs/server/app_1.json"))));
		return data;
	}

	[Fact]
	public void StoreShowsBundlesThenABundleThenItsCollections()
	{
		// Enters Masterpieces and its first collection, backs out twice with escape, then enters
		// Animals and its first collection.
		string o = PlayerSession.Run(Store + "screen; " + Masterpieces + "screen; " + FirstCollection + "screen; key escape; wait 1; key escape; wait 1; " + Animals + "screen; " + FirstCollection + "screen");
		// The store screen shows four bundle covers.
		Assert.Equal(4, Count(o, "StoreWindow/verticalSwipeBox/horizontalSwipeBox(Clone)/swipebox/image"));
		Assert.Equal(new[] { "Masterpieces", "Animals" }, Texts(o, "BundleWindow/titleText"));
		Assert.Equal(new[] { "Paintings of the old masters, in one bundle.", "Animals of the wild." }, Texts(o, "BundleWindow/description/descriptionText"));
		// Only the paid Masterpieces bundle shows a price.
		Assert.Equal(new[] { "1.99" }, Texts(o, "BundleWindow/unlockButton/priceText"));
		Assert.Equal(new[] { "Fine Art", "Animals" }, Texts(o, "BundleWindow/verticalSwipeBox/label"));
		Assert.Equal(new[] { "Old Masters", "Wild Animals" }, Texts(o, "CollectionWindow/title"));
		Assert.Equal(new[] { "Famous paintings.", "Lions, zebras and elephants." }, Texts(o, "CollectionWindow/description"));
		Assert.Equal(2, Count(o, "CollectionWindow/coverWrapper/image"));
		// Only the first collection shows a purchase button. The Animals collection offers a
		// download instead.
		Assert.Equal(new[] { "Purchase 0.99" }, Texts(o, "CollectionWindow/buttons/buyButton/buyText"));
		Assert.Equal(new[] { "Download" }, Texts(o, "CollectionWindow/buttons/downloadButton/label"));
		// Each Old Masters preview 0–2 shows exactly once. For Wild Animals only the total of
		// three is checked.
		Assert.Equal(new[] { 1, 1, 1 }, new[] { 0, 1, 2 }.Select(i => Count(o, "CollectionWindow/swipebox/preview-31-" + i)));
		Assert.Equal(3, Count(o, "CollectionWindow/swipebox/preview-41-0") + Count(o, "CollectionWindow/swipebox/preview-41-1") + Count(o, "CollectionWindow/swipebox/preview-41-2"));
	}

	[Fact]
	public void BuyingUnlockingAndUpgradingFailUnpaidAndUnlockNothing()
	{
		// The served paid bundle's premium collection, More Masters, offers the upgrade.
		string data = PlayerSession.NewData();
		// Makes three purchase attempts, each closed with Close: the bundle unlock, the collection
		// buy, and the premium upgrade from the collection at 337,521.
		string o = PlayerSession.Run(Store + Masterpieces + "tap BundleWindow/unlockButton; screen; wait 1; screen; " + Close + FirstCollection + "tap CollectionWindow/buttons/buyButton; wait 1; screen; " + Close
			+ "key escape; wait 1; tap 337,521; wait 1; tap CollectionWindow/buttons/upgradeButton; wait 1; screen; " + Close + "screen", data);
		// The screen taken right after the tap shows the connecting progress.
		Assert.Equal("Connecting...", Texts(o, "AlertWindow/progress/progressText")[0]);
		string bundleFailed = "The purchase of bundle_paid failed: this store takes no payments.";
		var m = Texts(o, "AlertWindow/window/message");
		// The filter drops a message equal to the one before it, because one alert can stay up
		// across several screens.
		Assert.Equal(new[] { bundleFailed, "The purchase of collection_paid failed: this store takes no payments.", bundleFailed }, m.Where((t, i) => i == 0 || t != m[i - 1]));
		Assert.All(Texts(o, "AlertWindow/window/title"), t => Assert.Equal("Failed!", t));
		Assert.Equal(new[] { "1.99", "1.99" }, Texts(o, "CollectionWindow/buttons/upgradeButton/unlockText"));
		// 25 is the length of "Log: GoogleIAB: purchase ", so what remains is the product id.
		Assert.Equal(new[] { "bundle_paid", "collection_paid", "bundle_paid" }, o.Split('\n').Where(l => l.StartsWith("Log: GoogleIAB: purchase ")).Select(l => l.Substring(25)));
		// The unlock and buy buttons still show after the failures.
		Assert.Equal(3, Count(o, "BundleWindow/unlockButton") + Count(o, "CollectionWindow/buttons/buyButton"));
		// No paid flag ends up in the player's preference file.
		Assert.DoesNotContain("paid\t1", File.ReadAllText(Path.Combine(data, "PlayerPrefs.txt")));
	}

	[Fact]
	public void FreeCollectionDownloadsBecomesPlayableAndResetRemovesIt()
	{
		string data = PlayerSession.NewData(), dir = Path.Combine(data, "cache/data/41");
		// Downloads the Animals collection, starts a puzzle from preview-41-1 and pauses so the
		// game is saved.
		string o = PlayerSession.Run(Store + Animals + FirstCollection + Download + "screen; wait 1; screen; tap CollectionWindow/swipebox/preview-41-1; wait 2; "
			+ "tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 1; tap GameWindow/GameUI/pauseButton; wait 1", data);
		// Exactly one screen caught the download in progress.
		Assert.Matches("^[0-9]+%$", Texts(o, "CollectionWindow/buttons/downloadProgress/downloadText").Single());
		Assert.Equal(new[] { "Reset" }, Texts(o, "CollectionWindow/buttons/resetButton/label"));
		Assert.True(File.Exists(Path.Combine(dir, "app_41.json")) && File.Exists(Path.Combine(dir, "images/3.jpg")));
		// No zip is left in gkres once the download is in place.
		Assert.Empty(Directory.GetFiles(Path.Combine(data, "cache/gkres"), "*.zip"));
		// The saved-games file is read as raw bytes, and the started game must appear in it as
		// "41.2|".
		Assert.Contains("41.2|", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(data, "files/prefs-savedgames"))));

		// "My puzzles" lists the downloaded picture collections by category, before and after the reset.
		const string MyPuzzles = "tap MainWindow/myPuzzlesButton; wait 1; screen; ";
		// A second run on the same folder opens My puzzles, then the store's Animals collection
		// before and after Reset, then My puzzles again.
		o = PlayerSession.Run("wait 2; " + MyPuzzles + "key escape; wait 1; tap MainWindow/morePuzzlesButton; wait 1; " + Animals + FirstCollection + "screen; tap CollectionWindow/buttons/resetButton; wait 1; screen; "
			+ "key escape; wait 1; key escape; wait 1; key escape; wait 1; " + MyPuzzles, data);
		Assert.Equal(new[] { "Reset" }, Texts(o, "CollectionWindow/buttons/resetButton/label"));
		// The first download label appears only after the reset, so it splits the output into
		// before and after.
		int reset = o.IndexOf("CollectionWindow/buttons/downloadButton/label");
		Assert.Contains("Animals", Texts(o.Substring(0, reset), "BundlesWindow/verticalSwipeBox/label"));
		Assert.DoesNotContain("Animals", Texts(o.Substring(reset), "BundlesWindow/verticalSwipeBox/label"));
		// Other categories stay listed after the reset.
		Assert.NotEmpty(Texts(o.Substring(reset), "BundlesWindow/verticalSwipeBox/label"));
		Assert.Equal(new[] { "Download" }, Texts(o, "CollectionWindow/buttons/downloadButton/label"));
		Assert.False(Directory.Exists(dir));
	}

	[Fact]
	public void DownloadWithTheServerDownOffersTheDownloadAgain()
	{
		// Port 9 replaces the stub server's address in the cached content, so the download has
		// nothing to connect to.
		string data = DataWithContent(json => json.Replace("127.0.0.1:8765", "127.0.0.1:9"));
		string o = PlayerSession.Run(Store + Animals + FirstCollection + Download + "wait 1; screen", data);
		Assert.Contains("DOWNLOAD ERROR", o);
		// After the failure the button offers Download again, and no partial folder remains.
		Assert.Equal(new[] { "Download" }, Texts(o, "CollectionWindow/buttons/downloadButton/label"));
		Assert.False(Directory.Exists(Path.Combine(data, "cache/data/41")));
	}

	[Fact]
	public void MusicPlayerWalksTheDownloadedTracks()
	{
		const string P = "GameWindow/GameUI/music/MusicPlayer/";
		// Downloads the music collection, backs out to the menu, starts a puzzle and opens the
		// pause screen that holds the player.
		string o = PlayerSession.Run(Store + Music + FirstCollection + Download + "wait 1; key escape; wait 1; key escape; wait 1; key escape; wait 1; tap MainWindow/newPuzzleButton; wait 2; "
			+ "tap GameWindow/GameUI/newGameUI/bottom/startGameButton; wait 1; tap GameWindow/GameUI/pauseButton; wait 1; screen; tap " + P + "nextButton; wait 1; screen; "
			+ "tap " + P + "prevButton; wait 1; tap " + P + "prevButton; wait 1; screen; tap " + P + "pauseButton; wait 0.5; screen; tap " + P + "playButton; wait 0.5; screen; tap " + P + "getMoreMusicButton; wait 1; screen");
		// Color codes are stripped before comparing. Next goes 1→2, and prev twice goes 2→1→3,
		// wrapping around. Pause and play keep track 3.
		Assert.Equal(new[] { "1/3 Morning Breeze", "2/3 Quiet River", "3/3 Evening Calm", "3/3 Evening Calm", "3/3 Evening Calm" },
			Texts(o, P + "titleText").Select(t => t.Replace("%c808080", "").Replace("%cffffff", "").Trim()));
		// The last track plays from the downloaded folder.
		Assert.Matches("GKBinding: playing /.*/cache/data/51/music/3.mp3", o);
		// The play button shows only on the screen after pause. The pause button shows on the
		// other four.
		Assert.Equal(1, Count(o, P + "playButton"));
		Assert.Equal(4, Count(o, P + "pauseButton"));
		// "Get more music" opens the Music bundle.
		Assert.Equal(new[] { "Music" }, Texts(o, "BundleWindow/titleText"));
	}

	[Fact]
	public void PaidStatesFollowFreeBundlePremiumAndTheRecordedKeys()
	{
		InProcessEngine.Start();
		// free has no product and keeps the default paid state. paid and twin share the product
		// p9002.
		Bundle free = new Bundle { id = 9001 }, paid = new Bundle { id = 9002, productId = "p9002", paid = Bundle.Paid.Paid }, twin = new Bundle { id = 9003, productId = "p9002", paid = Bundle.Paid.Paid };
		// A bundle not marked paid counts as unlocked, while a paid one starts locked.
		Assert.True(free.isPaid);
		Assert.False(paid.isPaid);
		var inFree = new Collection { id = 9011, paid = Collection.Paid.Free, bundle = free, productId = "none" };
		var freeInPaid = new Collection { id = 9012, paid = Collection.Paid.Free, bundle = paid, productId = "none" };
		var premium = new Collection { id = 9013, bundle = free, productId = "none" };
		var bought = new Collection { id = 9014, paid = Collection.Paid.Paid, bundle = free, productId = "p9014" };
		var other = new Collection { id = 9015, paid = Collection.Paid.Paid, bundle = free, productId = "p9014" };
		// Free collections follow their bundle: unlocked in the free bundle, locked in the paid
		// one. premium (the default state) and bought start locked.
		Assert.Equal(new[] { true, false, false, false }, new[] { inFree, freeInPaid, premium, bought }.Select(c => c.isPaid));

		// premium follows the is_premium preference both ways.
		PlayerPrefs.SetInt("is_premium", 1);
		Assert.True(premium.isPaid);
		PlayerPrefs.SetInt("is_premium", 0);
		Assert.False(premium.isPaid);

		// A purchase is recorded under the product too, so it unlocks whatever shares the product.
		paid.isPaid = true;
		Assert.True(twin.isPaid && freeInPaid.isPaid);
		paid.isPaid = false;
		// Setting the flag back to false does not lock the bundle again.
		Assert.True(paid.isPaid);
		bought.isPaid = true;
		Assert.True(bought.isPaid);
		// Buying one collection does not unlock another with the same product. Setting the product
		// key directly does.
		Assert.False(other.isPaid);
		PlayerPrefs.SetInt("product-p9014-paid", 1);
		Assert.True(other.isPaid);
	}

	[Fact]
	public void DownloadedMeansTheCachedFolderWithItsContentFile()
	{
		InProcessEngine.Start();
		// Points the engine's cache path at Unity's cache folder for this process.
		Ela.temporaryCachePath = Application.temporaryCachePath;
		string dir = Ela.temporaryCachePath + "/data/9021";
		// A collection not loaded on demand counts as downloaded with no files at all.
		Assert.True(new Collection { id = 9020 }.isDownloaded);
		var c = new Collection { id = 9021, loadOnDemand = true, imagesPath = dir + "/images", musicPath = dir + "/music" };
		Assert.False(c.isDownloaded);
		Directory.CreateDirectory(dir + "/images");
		// The folder alone is not enough; app_<id>.json must exist inside it.
		Assert.False(c.isDownloaded);
		File.WriteAllText(dir + "/app_9021.json", "{}");
		Assert.True(c.isDownloaded);
		// Clearing the flag deletes the folder and forgets both paths.
		c.isDownloaded = false;
		Assert.False(Directory.Exists(dir));
		Assert.Null(c.imagesPath ?? c.musicPath);
	}

	[Fact]
	public void LoadersOfOneKeyShareOneResourceUntilTheLastUnloads()
	{
		InProcessEngine.Start();
		string file = Path.Combine(Application.temporaryCachePath, "shared.txt"), a = null, b = null, c = null;
		File.WriteAllText(file, "one");
		// A text load from a file completes inside Start, so its result can be checked straight
		// after.
		var first = GKResources.Load("store-shared", file, GKResources.Type.Text).OnComplete((string t) => a = t).Start();
		File.WriteAllText(file, "two");
		// The second loader has the same key, so it shares the first one's resource and sees "one"
		// even though the file now says "two".
		var second = GKResources.Load("store-shared", file, GKResources.Type.Text).OnComplete((string t) => b = t).Start();
		Assert.Equal(new[] { "one", "one" }, new[] { a, b });
		first.Unload();
		// Unloading one loader leaves the resource in place for the other.
		Assert.True(second.isLoaded);
		second.Unload();
		GKResources.Load("store-shared", file, GKResources.Type.Text).OnComplete((string t) => c = t).Start();
		// After the last unload, a new load reads the file again.
		Assert.Equal("two", c);
	}

	[Fact]
	public void CachedCopyIsReadBeforeAskingTheServer()
	{
		InProcessEngine.Start();
		string id = "store-cached-" + Guid.NewGuid().ToString("N"), found = null, text = null;
		bool asked = false;
		// Nothing is cached yet for the fresh id.
		Assert.Null(GKResources.GetCachedPath(id));
		string path = Path.Combine(Application.temporaryCachePath, "gkres", id);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "cached");
		// The URL is given as a function, so whether it ran shows whether the server was asked.
		// Nothing listens on port 9.
		GKResources.Load(id, () => { asked = true; return "http://127.0.0.1:9/x"; }, GKResources.Type.Text).OnCachedFound(p => found = p).OnComplete((string t) => text = t).Start();
		Assert.Equal(new[] { path, "cached" }, new[] { found, text });
		Assert.False(asked);
		// RemoveFromCache deletes the cached file.
		GKResources.RemoveFromCache(id);
		Assert.False(File.Exists(path));
	}

	[Fact]
	public void MissingFileAndUnreachableServerEndInOnErrorOnly()
	{
		InProcessEngine.Start();
		string missing = null, again = null, down = null;
		bool completed = false;
		GKResources.Load("store-missing", "/nonexistent/store.txt", GKResources.Type.Text).OnError(e => missing = e).OnComplete(() => completed = true).Start();
		GKResources.Load("store-missing", "/nonexistent/store.txt", GKResources.Type.Text).OnError(e => again = e).Start();
		// Both loaders of the missing file get the same error, and the first one's completion
		// callback is not called.
		Assert.Equal(new[] { "File not found!", "File not found!" }, new[] { missing, again });
		// One with no error callback hears nothing either.
		GKResources.Load("store-missing", "/nonexistent/store.txt", GKResources.Type.Text).OnComplete((string t) => completed = true).Start();

		string id = "store-down-" + Guid.NewGuid().ToString("N");
		// RestartOnReachable marks this load to be tried again when reachability changes.
		var loader = GKResources.Load(id, () => "http://127.0.0.1:9/none.zip", GKResources.Type.Zip).RestartOnReachable.OnError(e => down = e).OnComplete((string p) => completed = true).Start();
		// Pumps frames for up to 600 rounds of 5 ms until the error arrives.
		for (int i = 0; i < 600 && down == null; i++) { InProcessEngine.Frames(1); Thread.Sleep(5); }
		Assert.NotNull(down);
		// The failed load is neither completed nor still loading, and it leaves nothing cached
		// under the zip name.
		Assert.False(completed || loader.isLoading);
		Assert.Null(GKResources.GetCachedPath(id + ".zip"));
		// When the network comes back, the failed load is tried again.
		down = null;
		// Sends the reachability notification that the binding manager would receive, which starts
		// the load again; it fails again.
		GKBindingManager.instance.ReachabilityChangedNotification("yes");
		for (int i = 0; i < 600 && down == null; i++) { InProcessEngine.Frames(1); Thread.Sleep(5); }
		Assert.NotNull(down);
	}

	[Fact]
	public void PathsAreEscapedByteByByteInUtf8()
	{
		// Space and # are escaped while / and . are kept. é and ж each become two UTF-8 bytes in
		// lowercase hex.
		Assert.Equal("/data/a%20b%23/%c3%a9%d0%b6.jpg", GKResources.EscapePath("/data/a b#/\u00e9\u0436.jpg"));
	}

	[Fact]
	public void PurchaseSucceedsOnlyWhenTheStoreReportsItPaid()
	{
		InProcessEngine.Start();
		// The store reads product data from the app content, parsing it from streaming assets if
		// it is not yet loaded.
		if (Ela.appNode == null) Ela.appNode = Ela.ParseJSON(Application.streamingAssetsPath + "/", 1);
		var said = new System.Collections.Generic.List<string>();
		// Each callback records what it was told: success, the failure message, cancel, and the
		// closing "done".
		Action buy = () => StoreKitExtension.Buy("collection_paid", 60, () => said.Add("paid"), said.Add, c => said.Add("cancel"), () => said.Add("done"));
		StoreKitExtension.Init();
		// The frames let Init finish before the first purchase.
		InProcessEngine.Frames(2);
		buy();
		InProcessEngine.Frames(4);
		// testPaidSkus makes the test store report this product as paid. The finally clears it, so
		// later tests see no payments.
		GoogleIAB.testPaidSkus.Add("collection_paid");
		try { buy(); InProcessEngine.Frames(4); }
		finally { GoogleIAB.testPaidSkus.Clear(); }
		// The unpaid attempt gives the failure message then "done". The paid attempt gives success
		// then "done". Cancel never comes.
		Assert.Equal(new[] { "The purchase of collection_paid failed: this store takes no payments.", "done", "paid", "done" }, said);
	}
}
