/*
 * Builds the in-memory catalogue of bundles, their collections and categories from Ela content
 * nodes, and lays out bundle and collection covers in swipe boxes. Init walks every jigsaw_bundle
 * child and fills a Bundle for each one. It passes that bundle's collection nodes to InitBundle,
 * which fills one shared id-keyed collection dictionary, groups the collections into sorted
 * categories and adds a my-photos entry at id -1. A default bundle with id -1 then takes the app
 * node's own collections. The layout methods treat a swipe box that already has children as built
 * and only restart cover loading; purchase state lives in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Bundle
{
    /// <summary>
    /// The numeric values line up with the paid_content strings read in Init: "0" or missing gives
    /// Free, "1" gives Paid.
    /// </summary>
    public enum Paid
    {
        Free = 0,
        Paid = 1,
    }
    public int id;
    public string title;
    public string productId;
    public string price;
    public string description;
    public string coverPath;
    public bool loadOnDemand;
    public bool showCategories;

    /// <summary>
    /// True for a free bundle, or when either the per-bundle or the per-product PlayerPrefs flag is
    /// 1, so one purchase flag unlocks every bundle sharing the same productId.
    /// </summary>
    public bool isPaid
    {
        get
        {
            return isFree || PlayerPrefs.GetInt("bundle-" + id + "-paid", 0) == 1 || PlayerPrefs.GetInt("product-" + productId + "-paid", 0) == 1;
        }
        set
        {
            PlayerPrefs.SetInt("bundle-" + id + "-paid", value ? 1 : 0);
            PlayerPrefs.SetInt("product-" + productId + "-paid", 1);
        }
    }

    public bool isFree
    {
        get { return paid == Paid.Free; }
    }
    public Paid paid = Paid.Free;

    public Category[] categories;

    /// <summary>
    /// Created on the first LoadCover and reused afterwards; it is registered in GKResources under
    /// "collection-cover-" plus id.
    /// </summary>
    GKResources.Loader coverLoader;
    /// <summary>
    /// Made once in LoadCover and shared by every cover object of this bundle; coverLoader's
    /// callbacks set and clear its texture.
    /// </summary>
    UnityEngine.Material coverMaterial;


    /// <summary>
    /// Live bundle nodes come from Ela.node and the bundled initial nodes from Ela.appNode; the
    /// initial nodes are matched by id to supply local file paths.
    /// </summary>
    public static void Init(String persistentDataPath, out Dictionary<int, Collection> collections, out Bundle[] bundles, out Bundle defaultBundle)
    {
        // Shared by every InitBundle call, so a collection id that appears under several bundles
        // ends up as the last one written.
        collections = new Dictionary<int, Collection>(200);

        Hashtable initialCollections = Ela.appNode.GetDict("jigsaw_collection");
        Hashtable initialBundles = Ela.appNode.GetChildrenDict("jigsaw_bundle");

        Ela.Node[] jigsawBundleNodes = Ela.node.GetChildrenOfType("jigsaw_bundle");
        bundles = new Bundle[jigsawBundleNodes.Length];
        for (int i = 0; i < jigsawBundleNodes.Length; ++i)
        {
            Ela.Node bundleNode = jigsawBundleNodes[i];
            Ela.Node initialBundle = initialBundles[bundleNode.id] as Ela.Node;

            var bundle = new Bundle
            {
                id = bundleNode.id,
                loadOnDemand = bundleNode.loadOnDemand,
                title = bundleNode["title"],
                description = bundleNode["description"],
            };
            bundle.showCategories = bundleNode["show_categories"] == "1";

            // The local cover is used only when the bundle is not load-on-demand and its changed
            // stamp equals the bundled copy's; otherwise coverPath stays null.
            if (!bundle.loadOnDemand && initialBundle != null && bundleNode.GetFloat("changed") == initialBundle.GetFloat("changed"))
            {
                bundle.coverPath = initialBundle.GetFilePath(GKResolutionManager.isRetina ? "coverimage2x" : "coverimage");
            }
            bundle.productId = bundleNode["inapp_purchase_id"] ?? "none";
            // Any paid_content value other than "0", "1" or missing leaves paid at its Free
            // default.
            switch (bundleNode["paid_content"])
            {
                case "0":
                case null:
                    bundle.paid = Bundle.Paid.Free;
                    break;
                case "1":
                    bundle.paid = Bundle.Paid.Paid;
                    break;
            }
            bundles[i] = bundle;

            InitBundle(persistentDataPath, collections, bundle, bundleNode.GetChildrenOfType("jigsaw_collection"), initialCollections);
        }
        // Built after the loop, so its collections overwrite earlier entries that share an id.
        defaultBundle = new Bundle { id = -1 };
        InitBundle(persistentDataPath, collections, defaultBundle, Ela.appNode.GetChildrenOfType("jigsaw_collection"), initialCollections);
        UpdateDownloadedCollections();
    }

    /// <summary>
    /// Fills collections from collectionsNodes for one bundle and gives that bundle its sorted
    /// categories. catKeys holds one Category per name within this call only, so two bundles never
    /// share a Category object.
    /// </summary>
    static void InitBundle(String persistentDataPath, Dictionary<int, Collection> collections, Bundle bundle, Ela.Node[] collectionsNodes, Hashtable initialCollections)
    {
        Hashtable catKeys = new Hashtable(12);
        Dictionary<String, List<Collection>> catCollections = new Dictionary<String, List<Collection>>(12);

        foreach (Ela.Node collectionNode in collectionsNodes)
        {
            Ela.Node node = collectionNode;
            Ela.Node initialCollection = initialCollections[node.id] as Ela.Node;

            Collection collection = new Collection { id = node.id, loadOnDemand = node.loadOnDemand, bundle = bundle };
            // Runs before the branches below, which test isDownloaded again.
            if (collection.loadOnDemand && collection.isDownloaded && collection.isOldShapes)
            {
                collection.RemoveDownloads();
            }

            // A bundled copy that is not load-on-demand wins: its node replaces the live one, so
            // the title, paid state and categories below are also read from it.
            if (initialCollection != null && !initialCollection.loadOnDemand)
            {
                node = initialCollection;
                collection.coverPath = node.GetFilePath(GKResolutionManager.isRetina ? "coverimage2x" : "coverimage");
                // On retina the 2x cover falls back to the normal cover when the node has no path
                // for it or the file is missing on disk.
                if (GKResolutionManager.isRetina)
                {
                    if (collection.coverPath == null || !GKBinding.FileExists(collection.coverPath))
                    {
                        collection.coverPath = node.GetFilePath("coverimage");
                    }
                }
                collection.previewsPath = node.GetDirPath("preview_images");
                collection.imagesPath = node.GetDirPath("original_images");
                collection.musicPath = node.GetDirPath("music");
                collection.loadOnDemand = initialCollection.loadOnDemand;
            }
            else if (collection.loadOnDemand && collection.isDownloaded)
            {
                // Downloaded collections are parsed from the JSON under the temporary cache path,
                // and that parsed node supplies the metadata below.
                node = Ela.ParseJSON(Ela.temporaryCachePath + "/data/" + node.id + "/", node.id);
                if (collection.coverPath == null || !GKBinding.FileExists(collection.coverPath))
                {
                    collection.coverPath = null;
                }
                collection.previewsPath = node.GetDirPath("preview_images");
                collection.imagesPath = node.GetDirPath("original_images");
                collection.musicPath = node.GetDirPath("music");
            }
            collection.title = node["title"];
            collection.description = node["body"];
            collection.imagesCount = node.IntFromString("images_count");
            collection.changed = node.GetFloat("changed");

            collection.productId = node["inapp_purchase_id"] ?? "none";
            collection.moreInfoUrl = node["more_info_url"];
            // Unlike bundles, collections also accept "2" as Premium; any other value leaves paid
            // as it was.
            switch (node["paid_content"])
            {
                case "0":
                case null:
                    collection.paid = Collection.Paid.Free;
                    break;
                case "1":
                    collection.paid = Collection.Paid.Paid;
                    break;
                case "2":
                    collection.paid = Collection.Paid.Premium;
                    break;
            }

            Collection oldCollection = null;
            // If an earlier bundle in this Init stored the same id with a different changed stamp,
            // the new collection's cache is cleared before it replaces that entry.
            if (collections.TryGetValue(collection.id, out oldCollection) && collection.changed != oldCollection.changed)
            {
                collection.ClearCache();
            }

            collections[collection.id] = collection;
            // A collection listed under several categories is added to each of them.
            String[] collCategories = node.GetValues("category");

            collection.categories = new Category[collCategories.Length];
            for (int i = 0; i < collCategories.Length; ++i)
            {
                String catName = collCategories[i];
                Category cat = catKeys[catName] as Category;
                if (cat == null)
                {
                    cat = new Category { name = catName, weight = 1000 };
                    catKeys[catName] = cat;
                }
                collection.categories[i] = cat;

                List<Collection> collectionsInCat = null;
                if (!catCollections.TryGetValue(catName, out collectionsInCat))
                {
                    collectionsInCat = new List<Collection>(32);
                    catCollections[catName] = collectionsInCat;
                }
                collectionsInCat.Add(collection);
            }
        }
        // Here the order is the dictionary's enumeration order; the sort below sets the final
        // order.
        bundle.categories = new Category[catCollections.Keys.Count];
        int catIndex = 0;
        foreach (String catName in catCollections.Keys)
        {
            Category cat = catKeys[catName] as Category;
            cat.collections = catCollections[catName].ToArray();
            bundle.categories[catIndex++] = cat;
        }

        String[] categoriesInfo = (Ela.settings["categories_info"] ?? String.Empty).Replace("\r", String.Empty).Split(new char[] { '\n' });

        for (int i = 0; i < categoriesInfo.Length; ++i)
        {
            String categoryInfo = categoriesInfo[i];
            int separatorIndex = categoryInfo.IndexOf('|');
            // A line whose '|' is at position 0 falls to the else branch, which uses the whole
            // line as the key.
            if (separatorIndex > 0)
            {
                Category cat = catKeys[categoryInfo.Substring(0, separatorIndex)] as Category;
                if (cat != null)
                {
                    cat.name = categoryInfo.Substring(separatorIndex + 1);
                    cat.weight = i;
                }
            }
            else
            {
                Category cat = catKeys[categoriesInfo[i]] as Category;
                if (cat != null)
                {
                    cat.weight = i;
                }
            }
        }

        // Sorts by ascending weight, then by name on ties, so all unlisted categories (weight
        // 1000) come last in alphabetical order.
        Array.Sort(bundle.categories, (x, y) =>
        {
            if (x.weight == y.weight)
            {
                return x.name.CompareTo(y.name);
            }
            else
            {
                return x.weight.CompareTo(y.weight);
            }
        });

        // The my-photos collection at id -1 points at folders under persistentDataPath; every
        // InitBundle call rewrites it with the same contents.
        Collection myphotos = new Collection();
        myphotos.id = -1;
        myphotos.imagesCount = 100;
        myphotos.previewsPath = persistentDataPath + "/myphotos-previews/";
        myphotos.imagesPath = persistentDataPath + "/myphotos/";
        myphotos.paid = Collection.Paid.Free;
        myphotos.categories = new Category[0];

        collections[-1] = myphotos;
    }

    /// <summary>
    /// Rebuilds Main's lists of downloaded collections from Main.collections. Ids below 1, such as
    /// my photos at -1, are skipped, and a collection can land in both lists.
    /// </summary>
    public static void UpdateDownloadedCollections()
    {
        Main.imageCollections = new List<Collection>(32);
        Main.shapeCollections = new List<Collection>(32);

        foreach (var collection in Main.collections.Values)
        {
            if (collection.id < 1 || !collection.isDownloaded) continue;
            if (collection.isImagesCollection)
            {
                Main.imageCollections.Add(collection);
            }
            if (collection.isShapesCollection)
            {
                Main.shapeCollections.Add(collection);
            }
        }
    }

    /// <summary>
    /// Lays out one cover per bundle, leaving out any bundle titled "Puzzle Shapes". If the swipe
    /// box already has children it is treated as built, and only cover loading restarts.
    /// </summary>
    public static void CreateBundlesSwipebox(GKSwipeBox swipeBox, Action<Bundle> onTap = null)
    {
        if (swipeBox.transform.GetChildCount() == 0)
        {
            Bundle[] bundles = Array.FindAll<Bundle>(Main.bundles, obj => obj.title != "Puzzle Shapes");
            for (int i = 0; i < bundles.Length; ++i)
            {
                Bundle bundle = bundles[i];
                bundle.CreateCover(swipeBox, i, onTap);
            }

            // Covers are 1.75 apart. With 8 bundles and swipeboxWidth 10 the limit is -(14 - 10 -
            // 1.75) = -2.25 times scale; it clamps to 0 when all covers fit.
            swipeBox.minimumPosition.x = Mathf.Min(-(bundles.Length * 1.75f - Main.swipeboxWidth - 1.75f) * Main.scale, 0);
        }
        else
        {
            LoadCovers();
        }
    }
    /// <summary>
    /// Lays out a grid of every bundle in Main.bundles, unfiltered, with maxColCount covers per
    /// row. Each row is its own horizontal swipe box with scrolling disabled.
    /// </summary>
    public static void CreateBundlesStore(GKSwipeBox verticalSwipeBox, Action<Bundle> onTap)
    {
        // These defaults depend on whether height is below 7, and the exact heights listed below
        // then replace them; the checks use ==, so only those exact float values match.
        float maximumPositionDeltaY = GKResolutionManager.height < 7 ? -0.6f : 0.0f;
        float firstRowPos = GKResolutionManager.height < 7 ? 6.0f : 7.24f;

        if (GKResolutionManager.height <= 6) { maximumPositionDeltaY = -0.79f; firstRowPos = 5.7f; }
        if (GKResolutionManager.height == 7.2f) { maximumPositionDeltaY = -0.2f; firstRowPos = 7; }
        if (GKResolutionManager.height == 8) { maximumPositionDeltaY = 0.2f; firstRowPos = 8; }
        if(GKResolutionManager.height == 12.8f) { maximumPositionDeltaY = -0.6f; firstRowPos = 6.02f; }
        if(GKResolutionManager.height == 9) {maximumPositionDeltaY = 0.49f; firstRowPos = 8.4f;}

        int maxColCount = 5;
        // Uses six columns when height is at most 9 and width at least 12, otherwise five.
        if (GKResolutionManager.height <= 9 && GKResolutionManager.width >= 12.0f) { maxColCount = 6; }

        if (verticalSwipeBox.transform.GetChildCount() == 0)
        {
            int col = 0;
            int row = 0;
            GKSwipeBox horizontalSwipeBox = null;
            foreach (Bundle bundle in Main.bundles)
            {
                // A new row box starts whenever col is 0. Rows are 2.415 apart on retina and 2.420
                // otherwise.
                if (col == 0)
                {
                    Transform horizontalSwipeBoxTransform = (GameObject.Instantiate(GameRefs.instance.horizontalSwipeBox) as GameObject).transform;
                    horizontalSwipeBoxTransform.gameObject.SetActive(true);
                    horizontalSwipeBoxTransform.parent = verticalSwipeBox.transform;
                    horizontalSwipeBoxTransform.localPosition = new Vector3(0.0f, (-row * (GKResolutionManager.isRetina ? 2.415f : 2.420f) + 2.19f + maximumPositionDeltaY) * Main.scale);
                    horizontalSwipeBox = horizontalSwipeBoxTransform.GetComponentInChildren<GKSwipeBox>();
                    horizontalSwipeBox.stickStep = 1.75f * Main.scale;
                    horizontalSwipeBox.enabled = false;
                }
                bundle.CreateCover(horizontalSwipeBox, col, onTap);
                col += 1;
                if (col == maxColCount)
                {
                    col = 0;
                    row += 1;
                }
            }

            // A partly filled last row still counts. For example, 12 bundles in 5 columns end with
            // row 2 and col 2, giving 3 rows, so on retina the limit is (3 * 2.415 - firstRowPos)
            // * scale plus status bar and banner room, clamped at 0.
            verticalSwipeBox.maximumPosition.y = Mathf.Max((GKResolutionManager.isRetina ? (row + (col != 0 ? 1 : 0)) * 2.415f - firstRowPos : (row + (col != 0 ? 1 : 0)) * 2.420f - firstRowPos) * Main.scale + ((Main.statusBarVisible ? 0.2f : 0) + Main.bannerSize) * Main.scale, 0);
        }
        else
        {
            LoadCovers();
        }
    }
    /// <summary>
    /// One row per category, except "default" and "Featured" as in LoadAllCovers. Returns the
    /// number of collection covers laid out.
    /// </summary>
    public int CreateStore(GKSwipeBox verticalSwipeBox, Action<Collection> onTap)
    {
        bool create = verticalSwipeBox.transform.GetChildCount() == 0;
        int count = 0, row = 0;
        foreach (var category in categories)
        {
            if (category.name == "default" || category.name == "Featured") continue;
            // row advances only for rows actually created, so skipped categories leave no gap;
            // count is summed even when nothing is created.
            if (create) category.CreateCollectionsSwipebox(CreateRow(verticalSwipeBox, GameRefs.instance.categoryLabel, category.name, row++), onTap);
            count += category.collections.Length;
        }
        if (!create) LoadAllCovers();
        return count;
    }
    /// <summary>
    /// Adds row number row to a vertical swipe box and returns its horizontal swipe box, made from
    /// GameRefs' template, under a copy of label showing title. Rows are 2.9 units apart, and the
    /// scroll limit grows so the row's bottom can rise above the status bar and banner room.
    /// </summary>
    public static GKSwipeBox CreateRow(GKSwipeBox verticalSwipeBox, GKText label, string title, int row)
    {
        float y = (1.9f - row * 2.9f) * Main.scale;
        GKText text = GameKit.CopyFrom(verticalSwipeBox.CreateText("label"), label);
        text.text = title;
        text.transform.localPosition = new Vector3(-Main.swipeboxWidth / 2.0f * Main.scale, y + 1.2f * Main.scale);
        Transform rowTransform = (GameObject.Instantiate(GameRefs.instance.horizontalSwipeBox) as GameObject).transform;
        rowTransform.gameObject.SetActive(true);
        rowTransform.parent = verticalSwipeBox.transform;
        rowTransform.localPosition = new Vector3(0.0f, y);
        GKSwipeBox swipeBox = rowTransform.GetComponentInChildren<GKSwipeBox>();
        swipeBox.stickStep = 1.75f * Main.scale;
        // For row 3 with no status bar and a banner size of 0, this is (8.7 - 0.95) * scale -
        // height / 2, clamped at 0. Each call overwrites the limit, so the last row created sets
        // it.
        verticalSwipeBox.maximumPosition.y = Mathf.Max((row * 2.9f - 0.95f + (Main.statusBarVisible ? 0.2f : 0) + Main.bannerSize) * Main.scale - GKResolutionManager.height / 2, 0);
        return swipeBox;
    }
    public static void LoadCovers()
    {
        foreach (var bundle in Main.bundles)
        {
            bundle.LoadCover();
        }
    }
    public void LoadAllCovers()
    {
        foreach (var category in categories)
        {
            if (category.name == "default" || category.name == "Featured")
            {
                continue;
            }
            category.LoadCovers();
        }
    }
    /// <summary>
    /// Makes the material and loader once per bundle and restarts the loader on every call. The
    /// loader gets coverPath plus a delegate returning Ela.GetCoverImagePath(id), and it sets the
    /// material's texture on load and clears it on unload.
    /// </summary>
    public void LoadCover()
    {
        if (coverMaterial == null)
        {
            coverMaterial = new UnityEngine.Material(GameRefs.instance.AlphaBlendedShader);
            coverMaterial.color = UnityEngine.Color.white;
            if (coverLoader == null)
            {
                coverLoader = GKResources.Load("collection-cover-" + id, coverPath, () => Ela.GetCoverImagePath(id), GKResources.Type.Image);
                coverLoader.RestartOnReachable.Tags("collections");
                coverLoader.OnImageLoaded(delegate (UnityEngine.Texture2D tex, int w, int h)
                {
                    coverMaterial.mainTexture = tex;
                });
                coverLoader.OnUnload(delegate ()
                {
                    coverMaterial.mainTexture = null;
                });
            }
        }
        coverLoader.Start();
    }
    /// <summary>
    /// Covers are 1.75 units apart starting from the left edge, so index 0 sits at -swipeboxWidth /
    /// 2 * scale. A copy of the bundleCover template is placed 0.02 along z from the image, and the
    /// tapable image is returned.
    /// </summary>
    public GKBase CreateCover(GKBase parent, int index, Action<Bundle> onTap = null)
    {
        LoadCover();
        
        // A cover made with no onTap does nothing when tapped.
        GKBase image = GameMisc.CreateTapableImage(parent, 163, 194, Main.scale, coverMaterial, delegate () { if (onTap != null) onTap(this); }, true);
        var cover = GameKit.CopyFrom(GameKit.CreateObject(image, "new-obj"), GameRefs.instance.bundleCover);
        cover.transform.localPosition = new UnityEngine.Vector3(0, 0, 0.02f);
        image.transform.localPosition = new UnityEngine.Vector3((index * 1.75f - Main.swipeboxWidth / 2.0f) * Main.scale, 0);
        return image;
    }

    /// <summary>
    /// Unloads the cover, removes the cached cover entry and clears coverPath; the existing
    /// coverLoader and material are kept.
    /// </summary>
    public void ClearCache()
    {
        Unload();
        GKResources.RemoveFromCache("collection-cover-" + id);
        coverPath = null;
    }
    public void Unload()
    {
        // Does nothing if LoadCover has never created a loader.
        if (coverLoader != null) coverLoader.Unload();
    }
}
