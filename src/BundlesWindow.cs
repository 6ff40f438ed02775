/*
 * Shows the picture-bundle menu: a vertical swipe box whose first row holds fixed covers for a
 * random game, the shapes and the store, followed by one row per category gathered from
 * Main.imageCollections. Enter builds the rows. Exit destroys them and unloads the previews of the
 * collections cached in the collections field. Each Main.onUpdate while the window is active
 * rebuilds the rows. Tapping a category cover passes the chosen collection to CollectionWindow in
 * argument slot 0.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public partial class BundlesWindow : GKWindow {
	public MainWindow mainWindow;
	public BundleWindow bundleWindow;
	public CollectionWindow collectionWindow;
	public ShapeSelectWindow shapeSelectWindow;
	public StoreWindow storeWindow;

	public GKBase backButton;
	public GKBase restoreButton;
	public GKSwipeBox verticalSwipeBox;
	public GKText categoryLabel;
	public Texture2D surprisemeTexture;
	public Texture2D myphotosTexture;
	public Texture2D storeTexture;

	/// <summary>
	/// Snapshot of Main.imageCollections taken by CreateCovers; Exit walks it to unload previews,
	/// so it must have been filled by an earlier Enter.
	/// </summary>
	Collection[] collections;

	void Awake () {
		backButton.onTap += (a, b, c) => SwitchBack(Switch.Fade);
		
		restoreButton.onTap += delegate {
			GameMisc.RestorePurchases(this);
		};
		// The restore button is wired up but hidden from the start.
		restoreButton.gameObject.SetActive(false);
		
		Main.onUpdate += delegate {
			if (gameObject.activeSelf) {
				// When collections change while the menu is visible, the old rows are destroyed
				// and new ones are built after a 0.01 second delay rather than in the same call.
				GameKit.DestroyChildren(verticalSwipeBox);
				this.Delay(0.01f, CreateCovers).Start();
			}
		};
	}
	
	public override void Enter () {
		AdsPlugins.Checkpoint("new puzzle opened", string.Empty);
		base.Enter();
		
		// Shifts the window down by 0.2 times Main.scale when the status bar is visible, for
		// example 0.4 units at a scale of 2.
		transform.localPosition = new Vector3(0f, Main.statusBarVisible ? -0.2f * Main.scale : 0f, 0f);
		
		CreateCovers();
	}
	
	public override void Exit () {
		base.Exit();
		GameKit.DestroyChildren(verticalSwipeBox);

		foreach (Collection c in collections) c.UnloadPreviews();
	}
	
	/// <summary>
	/// The first row offers "surprise me", the shapes and the store; below it every category of the
	/// downloaded picture collections gets a row of their covers, which open CollectionWindow.
	/// </summary>
	void CreateCovers () {
		GKSwipeBox row = Bundle.CreateRow(verticalSwipeBox, categoryLabel, string.Empty, 0);
		row.CreateCustomCover(0, surprisemeTexture, null, o => BlindGame());
		row.CreateCustomCover(1, GameRefs.instance.shapeDefaultImage, null, o => SwitchTo(shapeSelectWindow, Switch.Fade, argumentCopy));
		row.CreateCustomCover(2, storeTexture, null, o => SwitchTo(storeWindow, Switch.Fade));
		
		collections = Main.imageCollections.ToArray();
		List<string> names = new List<string>();
		foreach (Collection c in collections) {
			// Category names are gathered in first-seen order without duplicates, so a name shared
			// by several collections yields a single row.
			foreach (Category cat in c.categories) if (!names.Contains(cat.name)) names.Add(cat.name);
		}
		for (int i = 0; i < names.Count; i++) {
			// Each row lists every collection that has a category with that name: with A in
			// Animals and Nature and B in Nature, the rows are Animals [A] and Nature [A, B]. Row
			// indexes start at 1 because index 0 is the fixed first row.
			Category category = new Category { name = names[i], collections = Array.FindAll(collections, c => Array.Exists(c.categories, cat => cat.name == names[i])) };
			category.CreateCollectionsSwipebox(Bundle.CreateRow(verticalSwipeBox, categoryLabel, category.name, i + 1), c => SwitchTo(collectionWindow, Switch.Fade, argumentCopy.Set(0, c)));
		}
	}
	
	void BlindGame () {
		AdsPlugins.Checkpoint("blind game", string.Empty);
		List<Collection> localCollections = new List<Collection>(32);
		
		// Picks uniformly among downloaded image collections; if there are none, nothing happens.
		foreach (Collection c in Main.collections.Values) {
			if (c.isDownloaded && c.isImagesCollection) localCollections.Add(c);
		}
		
		if (localCollections.Count < 1) return;
		Collection collection = localCollections[UnityEngine.Random.Range(0, localCollections.Count)];
		
		int index;
		
		// A collection with id -1 is checked file by file: the images 1.jpg through 99.jpg that
		// exist under imagesPath are kept as zero-based indexes, so 1.jpg becomes index 0.
		if (collection.id == -1) {
			List<int> localImages = new List<int>(100);
			for (int i = 1; i < 100; i++) {
				if (GKBinding.FileExists(collection.imagesPath + i + ".jpg")) localImages.Add(i-1);
			}
			// If that collection has no images on disk, another collection whose id is not -1 is
			// drawn, unless it was the only candidate.
			if (localImages.Count == 0) {
				if (localCollections.Count == 1) return;
				while (collection.id == -1) collection = localCollections[UnityEngine.Random.Range(0, localCollections.Count)];
				index = UnityEngine.Random.Range(0, collection.imagesCount);
			}
			else {
				index = localImages[UnityEngine.Random.Range(0, localImages.Count)];
			}
		}
		else {
			index = UnityEngine.Random.Range(0, collection.imagesCount);
		}
		
		// Argument slot 5 is set to "blind" before the preview tap opens the game.
		GameMisc.OnPreviewTap(this, collection, index, argumentCopy.Set(5, "blind"));
	}
	
	void MyPhoto () {
	}
	
	void MyPhotoCancel () {
	}
	
	protected override void ProcessKeys () {
		base.ProcessKeys();
		if (Input.GetKeyUp (KeyCode.Escape)) {
			SwitchBack(Switch.Fade);
		}
	}
}
