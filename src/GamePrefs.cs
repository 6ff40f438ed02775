/*
 * Static front for PlayerPrefs: settings and helper toggles, ads state, daily and total play
 * counters, the current image and shape selection, and the list of recently opened collections.
 * Init must run first. It registers the file backend, loads the ads flag and counters, saves the
 * counters when the app resigns active, and starts a 5 s loop that resets the daily counters when
 * the date changes. The counters live in static fields and reach PlayerPrefs only through that
 * resign-active handler. The "current-collection-*" keys are shared by GetImageCollection,
 * GetShapeCollection, NextImage, NextShape and SetCurrent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GamePrefs {

	/// <summary>
	/// Values are distinct powers of two, so they can be combined as bit flags.
	/// </summary>
	public enum Helpers {
		AutoRotateAll = 1,
		AutoRotate = 2,
		Edges = 4,
		Magnet = 8,
		Mask = 16,
		Preview = 32
	}


	public static int todayPieces = 0;
	public static int todaySeconds = 0;
	public static int prevTodayPieces = 0;
	public static int prevTodayMinutes = 0;
	public static int totalPieces = 0;
	public static int totalSeconds = 0;
	
	/// <summary>
	/// Returns -9999 when no position has been stored.
	/// </summary>
	public static float panelPositionX {
		get {
			return PlayerPrefs.GetFloat("pieces-panel-pos-x", -9999);
		}
		set {
			PlayerPrefs.SetFloat("pieces-panel-pos-x", value);
		}
	}
	
	public static float panelPositionY {
		get {
			return PlayerPrefs.GetFloat("pieces-panel-pos-y", -9999);
		}
		set {
			PlayerPrefs.SetFloat("pieces-panel-pos-y", value);
		}
	}
	
	/// <summary>
	/// Each helper toggle defaults to on and is stored as 1 or 0.
	/// </summary>
	public static bool autorotateAllHelper {
		get {
			return PlayerPrefs.GetInt("helper-autorotate-all", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-autorotate-all", value ? 1 : 0);
		}
	}
	
	public static bool autorotateHelper {
		get {
			return PlayerPrefs.GetInt("helper-autorotate", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-autorotate", value ? 1 : 0);
		}
	}

	public static bool edgesHelper {
		get {
			return PlayerPrefs.GetInt("helper-edges", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-edges", value ? 1 : 0);
		}
	}

	public static bool maskHelper {
		get {
			return PlayerPrefs.GetInt("helper-mask", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-mask", value ? 1 : 0);
		}
	}

	public static bool previewHelper {
		get {
			return PlayerPrefs.GetInt("helper-preview", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-preview", value ? 1 : 0);
		}
	}
	
	public static bool magnetHelper {
		get {
			return PlayerPrefs.GetInt("helper-magnet", 1) == 1;
		}
		set {
			PlayerPrefs.SetInt("helper-magnet", value ? 1 : 0);
		}
	}
	
	private static bool _isAdsRemoved;

	/// <summary>
	/// Setting the same value does nothing. A change is saved at once; turning it on also hides
	/// banner and fullscreen ads and disables ads, while turning it off only stores the flag. Init
	/// loads the backing field.
	/// </summary>
	public static bool isAdsRemoved {
		get {
			return _isAdsRemoved;
		}
		set {
			if (_isAdsRemoved == value) return;
			PlayerPrefs.SetInt("is_ads_removed", value ? 1 : 0);
			PlayerPrefs.Save();
			_isAdsRemoved = value;
			
			if (value) {
				AdsPlugins.HideBanner();
				AdsPlugins.HideFullscreen();
				AdsPlugins.AdsEnabled = false;
			}
		}
	}

	public static bool isPremium {
		get {
			return PlayerPrefs.GetInt("is_premium", 0) == 1;
		}
	}

	/// <summary>
	/// A cached result is returned directly. "unavailable" is never cached, so the check reruns on
	/// the next read.
	/// </summary>
	public static string genuine {
		get {
			var result = PlayerPrefs.GetString("geniun", String.Empty);
			
			if (result != null && result.Length > 0) return result;
			
			if (Application.genuineCheckAvailable == false) {
				return "unavailable";
			}
			
			result = Application.genuine ? "Good" : "Pirate";
			PlayerPrefs.SetString("geniun", result);
			
			return result;
		}
	}



	/// <summary>
	/// Makes up to 10 random picks and stops at the first image index that is not a shape; after 10
	/// tries the last pick stands. Random.Range excludes its int upper bound, so the index is below
	/// imagesCount.
	/// </summary>
	public static KeyValuePair<Collection, int> GetImageCollection() {

		var collectionIndex = 0;
		var imageIndex = 0;
		
		var tries = 0;
		
		while (tries++ < 10) {
			collectionIndex = UnityEngine.Random.Range(0, Main.imageCollections.Count);
			var col = Main.imageCollections[collectionIndex];
			
			imageIndex = UnityEngine.Random.Range(0, col.imagesCount);
			
			if (col != null && !col.ShapeExists(imageIndex)) break;
		}
		
		var collectionImage = Main.imageCollections[collectionIndex];
		
		// An index past the collection's count moves to image 0 of the next collection, wrapping
		// around the list.
		while (imageIndex > collectionImage.imagesCount) {
			imageIndex = 0;
			collectionIndex = (collectionIndex + 1) % Main.imageCollections.Count;
			collectionImage = Main.imageCollections[collectionIndex];
			PlayerPrefs.SetInt("current-collection-index", collectionIndex);
		}
		
		PlayerPrefs.SetInt("current-collection-image-index", imageIndex);
		
		return new KeyValuePair<Collection, int>(collectionImage, imageIndex);
	}
	
	/// <summary>
	/// Stored indices are taken modulo the count so a shorter collection list still indexes
	/// validly. An image index at or past the end moves to image 0 of the next collection; e.g. 3
	/// collections, stored collection 2 with 5 images and image 5 gives collection 0, image 0. Both
	/// keys are written back.
	/// </summary>
	public static KeyValuePair<Collection, int> GetShapeCollection() {
		var collectionIndex = PlayerPrefs.GetInt("current-collection-shape-index", 0) % Main.shapeCollections.Count;
		var imageIndex = PlayerPrefs.GetInt("current-collection-shape-image-index", 0);
		var collectionShape = Main.shapeCollections[collectionIndex];
		
		while (imageIndex >= collectionShape.imagesCount) {
			imageIndex = 0;
			collectionIndex = (collectionIndex + 1) % Main.shapeCollections.Count;
			collectionShape = Main.shapeCollections[collectionIndex];
			PlayerPrefs.SetInt("current-collection-shape-index", collectionIndex);
		}
		
		PlayerPrefs.SetInt("current-collection-shape-image-index", imageIndex);
		
		return new KeyValuePair<Collection, int>(collectionShape, imageIndex);
	}

	/// <summary>
	/// Only increments; GetShapeCollection wraps the shape index past the end of a collection when
	/// it reads it.
	/// </summary>
	public static void NextImage() {
		var imageIndex = PlayerPrefs.GetInt("current-collection-image-index", 0);
		imageIndex++;
		PlayerPrefs.SetInt("current-collection-image-index", imageIndex);
	}

	public static void NextShape() {
		var imageIndex = PlayerPrefs.GetInt("current-collection-shape-image-index", 0);
		imageIndex++;
		PlayerPrefs.SetInt("current-collection-shape-image-index", imageIndex);
	}
	
	/// <summary>
	/// A collection found in either list becomes current there, starting at image 0; one in both
	/// lists updates both.
	/// </summary>
	public static void SetCurrent(Collection c) {
		
		for (int i = 0; i < Main.imageCollections.Count; i++) {
			if (Main.imageCollections[i].id == c.id) {
				PlayerPrefs.SetInt("current-collection-index", i);
				PlayerPrefs.SetInt("current-collection-image-index", 0);
				break;
			}
		}
		
		for (int i = 0; i < Main.shapeCollections.Count; i++) {
			if (Main.shapeCollections[i].id == c.id) {
				PlayerPrefs.SetInt("current-collection-shape-index", i);
				PlayerPrefs.SetInt("current-collection-shape-image-index", 0);
				break;
			}
		}
	}
	
	/// <summary>
	/// Loaded lazily, ordered oldest first with the newest id last, and capped at 32.
	/// </summary>
	private static List<int> lastCollections;
	
	/// <summary>
	/// The first call parses the "|"-separated ids. When none are stored, the list is seeded from
	/// downloaded image collections and from the collections of saved games. The result is newest
	/// first, filtered to known collections with positive ids that are downloaded image
	/// collections.
	/// </summary>
	public static Collection[] GetLastCollections() {
		if (lastCollections == null) {
			
			lastCollections = new List<int>(32);
			
			var ints = Array.ConvertAll(
			
				Array.FindAll(PlayerPrefs.GetString("last-open-collections", string.Empty).Split('|'), s => s.Length > 0), 
				int.Parse
			);
			
			if (ints.Length == 0) {
				
				foreach (var col in Main.collections.Values) {
					if (col.isDownloaded && col.isImagesCollection) {
						
						if (!lastCollections.Contains(col.id)) {
							lastCollections.Add(col.id);
							// Stops once the list exceeds 32; the loop below trims it back to 32.
							if (lastCollections.Count > 32) break;
						}
					}
				}
				
				foreach (var sg in SavedGames.GetSavedGames(false)) {
					Collection col = null;
					
					if (sg.imageNid > 0 && Main.collections.TryGetValue(sg.imageNid, out col)) {
						if (!lastCollections.Contains(col.id)) {
							// Saved-game collections go to the front, so they come last in the
							// reversed result.
							lastCollections.Insert(0, col.id);
						}
					}
				}
				
				while (lastCollections.Count > 32) {
					lastCollections.RemoveAt(lastCollections.Count - 1);
				}

 			}
			else {
				foreach (var i in ints) {
					lastCollections.Add(i);
					if (lastCollections.Count == 32) break;
				}
			}
		}
		
		var tmp = new List<Collection>(lastCollections.Count);
		
		for (var i = lastCollections.Count - 1; i >= 0; i--) {
			var id = lastCollections[i];
			
			Collection col = null;
			
			if (Main.collections.TryGetValue(id, out col) && col.id > 0 && col.isDownloaded && col.isImagesCollection) {
				tmp.Add(col);
			}
		}
		
		return tmp.ToArray();
	}
	
	/// <summary>
	/// Ignores non-positive ids. A repeated id is moved to the end rather than duplicated, and the
	/// whole list is rewritten to PlayerPrefs each time.
	/// </summary>
	public static void AddLastCollection(int collectionId) {
		if (collectionId <= 0) return;
		
		if (lastCollections == null) GetLastCollections();
		
		lastCollections.Remove(collectionId);
		lastCollections.Add(collectionId);
		// The newest id is last, so the oldest one at the front goes.
		while (lastCollections.Count > 32) lastCollections.RemoveAt(0);
		
		PlayerPrefs.SetString("last-open-collections", string.Join("|", Array.ConvertAll(lastCollections.ToArray(), i => i.ToString())));
	}
	
    public static void PublishScores() {
        if (todayPieces > 0 && todayPieces != prevTodayPieces) {
            prevTodayPieces = todayPieces;
        }
       
		// Rounded to whole minutes, e.g. 89 s gives 1.48, which rounds to 1.
		var min = Mathf.RoundToInt(todaySeconds / 60f);
		
		if (min > 0 && min != prevTodayMinutes) {
            prevTodayMinutes = min;
        }
	}
	
	public static void Init() {
		
		Prefs.AddBackend(new PrefsBackends.FSBackend(Application.persistentDataPath));

		_isAdsRemoved = PlayerPrefs.GetInt("is_ads_removed", 0) == 1;
		
		// A stored date matching today restores the daily counters; any other date resets them and
		// stores today.
		var todayDate = DateTime.Today.ToString("dd-MM-yy");
		
		if (PlayerPrefs.GetString("today-date", string.Empty) == todayDate) {
			todayPieces = PlayerPrefs.GetInt("today-pieces", 0);
			todaySeconds = PlayerPrefs.GetInt("today-seconds", 0);
		} else {
			PlayerPrefs.SetString("today-date", todayDate);
			todayPieces = 0;
			todaySeconds = 0;
		}
		
		totalPieces = PlayerPrefs.GetInt("total-pieces", 0);
		totalSeconds = PlayerPrefs.GetInt("total-seconds", 0);
		
		
		GKBindingManager.onApplicationWillResignActive += delegate {
			
			PlayerPrefs.SetInt("today-pieces", todayPieces);
			PlayerPrefs.SetInt("today-seconds", todaySeconds);
			PlayerPrefs.SetInt("total-pieces", totalPieces);
			PlayerPrefs.SetInt("total-seconds", totalSeconds);
			
			PlayerPrefs.Save();
		};
		
		// Repeats every 5 s while running, so daily counters reset after midnight without a
		// restart.
		GKTween.Delay(5f, delegate {
			
			var ds = DateTime.Today.ToString("dd-MM-yy");
			
			if (PlayerPrefs.GetString("today-date", string.Empty) != ds) {
				PlayerPrefs.SetString("today-date", ds);
				todayPieces = 0;
				todaySeconds = 0;
			}
			
		}).Loop.Start();
	}
}
