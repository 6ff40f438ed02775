/*
 * Keeps the list of puzzle games in a Prefs store named savedgames, held in one static SavedGames
 * instance that Init loads. Until Init's callback runs, GetSavedGames returns null and Add, Remove
 * and Commit do nothing. GetSavedGames filters stored games down to those whose collections are
 * known and downloaded. It fills an empty store through CreateDefault and tops the list up to 12
 * through AddDefaultGames while a first-run flag is unset. Every change ends in Commit, which
 * orders games newest first, caps them at 100 and saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One puzzle: image and shape are each given by a collection id and a 1-based index inside it.
/// startedAt and finishedAt are DateTime ticks; time is in seconds.
/// </summary>
[Serializable]
public class SavedGame
{
	public string gameId;
	public int imageNid;
	public int imageIndex;
	public int maskNid;
	public int maskIndex;
	public long startedAt;
	public long finishedAt;
	public int time;
	public int progress;
	public bool finished;

	#region Constructors

	public SavedGame () {}

	public SavedGame (int imgNid, int imgIndex, int maskNid, int maskIndex, long startedAt = 0) {
		imageNid = imgNid;
		imageIndex = imgIndex;
		this.maskNid = maskNid;
		this.maskIndex = maskIndex;
		this.startedAt = startedAt;
		this.progress = 0;
		this.time = 0;
		this.finished = false;
		// A startedAt of zero means now, in local-time ticks.
		this.startedAt = startedAt == 0 ? DateTime.Now.Ticks : startedAt;
	}

	public SavedGame (Collection img, int imgIndex, Collection mask, int maskIndex, long startedAt = 0) {
		imageNid = img.id;
		imageIndex = imgIndex;
		this.maskNid = mask.id;
		this.maskIndex = maskIndex;
		this.startedAt = startedAt;
		this.progress = 0;
		this.time = 0;
		this.finished = false;
		this.startedAt = startedAt == 0 ? DateTime.Now.Ticks : startedAt;
	}

	#endregion Constructors

	#region Methods

	public void Create () {
		// The id has the form imageNid.imageIndex|maskNid.maskIndex|seconds|r, where seconds is
		// UTC ticks divided by 10,000,000 (ticks per second) minus a fixed offset, and r is a
		// random integer from 0 to 99.
		gameId = imageNid + "." + imageIndex + "|" + maskNid + "." + maskIndex + "|" + (int)((DateTime.UtcNow.Ticks/10000000) - 63494376459) + "|" + UnityEngine.Random.Range(0,100);
	}

	#endregion Methods
}

[Serializable]
public class SavedGames
{
	public SavedGame[] savedGames;

	/// <summary>
	/// Store handle and loaded data, both set in Init's callback.
	/// </summary>
	static Prefs savedGamesPrefs;
	static SavedGames sg;
	public static void Init (Action callback) {
		new Prefs("savedgames", delegate(Prefs prefs) {
			savedGamesPrefs = prefs;

			// A fresh store yields a SavedGames whose array is null; GetSavedGames fills it.
			sg = prefs.Get<SavedGames>("savedgames", new SavedGames());
			callback();
		});
	}

	public static SavedGame[] GetSavedGames (bool addDefault = false) {
		if (sg == null) return null;
		if (sg.savedGames == null) {
			CreateDefault();
		}
		List<SavedGame> result = new List<SavedGame>(sg.savedGames.Length);
		foreach (var savedGame in sg.savedGames) {
			Collection imgCollection = null, maskCollection = null;
			// Keeps games whose image and mask collections exist and whose 1-based indexes lie in
			// 1..imagesCount; games with a collection not downloaded are skipped but stay stored.
			if (Main.collections.TryGetValue(savedGame.imageNid, out imgCollection) && Main.collections.TryGetValue(savedGame.maskNid, out maskCollection)
			    && imgCollection.imagesCount >= savedGame.imageIndex && maskCollection.imagesCount >= savedGame.maskIndex
			    && savedGame.imageIndex > 0 && savedGame.maskIndex > 0) {
				if (!imgCollection.isDownloaded || !maskCollection.isDownloaded) continue;
				result.Add(savedGame);
			}
		}

		// With 5 valid games, 7 are requested; the list is then rebuilt without addDefault, so the
		// top-up cannot repeat within this call.
		if (addDefault && (result.Count < 12 && UnityEngine.PlayerPrefs.GetInt("first-time-run-add-default-games", 0) == 0)) {
			AddDefaultGames (12 - result.Count);
			return GetSavedGames();
		}
		return result.ToArray();
	}

	public static void CreateDefault () {
		Collection mask = null, img = null;
		// The loop stops once both a downloaded shapes collection and an images collection are
		// set; one collection may fill both roles.
		foreach (var collection in Main.collections.Values) {
			if (collection.isDownloaded) {
				if (collection.isShapesCollection) {
					mask = collection;
				}
				if (collection.isImagesCollection) {
					img = collection;
				}
				if (mask != null && img != null) {
					break;
				}
			}
		}
		
		if (mask == null || img == null) {
			// With no usable pair the store gets an empty array, without Commit and without
			// setting the flag.
			sg.savedGames = new SavedGame[]{};
			return;
		}

		// One game per item of the shapes collection; startedAt drops by one tick per game, so
		// Commit's newest-first sort keeps item 1 first.
		sg.savedGames = new SavedGame[mask.imagesCount];
		long startedAt = DateTime.Now.Ticks;
		for (int i = 0; i < mask.imagesCount; i++) {
			sg.savedGames[i] = new SavedGame(mask, i+1, img, Mathf.Min(i+1, img.imagesCount), startedAt - i);
			sg.savedGames[i].Create();
		}

		Commit();
		UnityEngine.PlayerPrefs.SetInt("first-time-run-add-default-games", 1);
	}

	public static void AddDefaultGames (int count) {
		var imageCollections = new List<Collection>(32);
		var maskCollections = new List<Collection>(32);

		foreach (var c in Main.collections.Values) {
			// Only positive ids qualify, so collection -1 never supplies default games.
			if (c.id > 0 && c.isDownloaded) {
				if (c.isImagesCollection) {
					imageCollections.Add(c);
				}
				if (c.isShapesCollection) {
					maskCollections.Add(c);
				}
			}
		}
		if (imageCollections.Count == 0 || maskCollections.Count == 0) return;

		var games = new List<SavedGame>(count);
		for (int i = 0; i < count; i++) {
			Collection imgCollection = imageCollections[UnityEngine.Random.Range(0, imageCollections.Count)],
			maskCollection = maskCollections[UnityEngine.Random.Range(0, maskCollections.Count)];

			// These indexes run from 0 to imagesCount - 1, as ShapeExists takes them; the saved game
			// gets them 1-based.
			int imgIndex = UnityEngine.Random.Range(0, imgCollection.imagesCount),
			maskIndex = UnityEngine.Random.Range(0, maskCollection.imagesCount);

			// When the image's own collection has a shape at that index, that collection also
			// serves as the mask.
			if (imgCollection.ShapeExists(imgIndex)) {
				maskCollection = imgCollection;
				maskIndex = imgIndex;
			} else {
				int c = 0;
				while (c++ < 10 && !maskCollection.ShapeExists(maskIndex)) maskIndex = UnityEngine.Random.Range(0, maskCollection.imagesCount);
				if (!maskCollection.ShapeExists(maskIndex)) continue;
			}
			games.Add(new SavedGame(imgCollection.id, imgIndex + 1, maskCollection.id, maskIndex + 1, 0));
		}
		if (games.Count == 0) return; // There is no game yet

		// Reads sg.savedGames.Length, so the array must already be non-null, as it is when
		// GetSavedGames calls this after CreateDefault.
		int baseLength = sg.savedGames.Length;
		Array.Resize<SavedGame>(ref sg.savedGames, sg.savedGames.Length + games.Count);
		for (var i = 0; i < games.Count; i++) {
			sg.savedGames[baseLength + i] = games[i];
			sg.savedGames[baseLength + i].Create();
		}
		
		Commit();
		UnityEngine.PlayerPrefs.SetInt("first-time-run-add-default-games", 1);
	}

	public static void Add (SavedGame savedGame) {
		if (sg == null) return;
		if (savedGame.gameId == null) savedGame.Create();

		Array.Resize<SavedGame>(ref sg.savedGames, sg.savedGames.Length + 1);
		sg.savedGames[sg.savedGames.Length-1] = savedGame;
		Commit();
	}
	
	public static void Remove (SavedGame savedGame) {
		if (sg == null) return;
		for (var i = 0; i < sg.savedGames.Length; i++) {
			// Only the first game with a matching id is removed: its per-game prefs go first, then
			// later entries shift left by one.
			if (sg.savedGames[i].gameId == savedGame.gameId) {
				RemoveSavedGame(sg.savedGames[i]);
				Array.Copy(sg.savedGames, i+1, sg.savedGames, i, sg.savedGames.Length - (i+1));
				Array.Resize<SavedGame>(ref sg.savedGames, sg.savedGames.Length - 1);
				Commit();
				return;
			}
		}
	}

	public static void Commit () {
		if (sg == null) return;
		// Sorting newest first by startedAt means that trimming to 100 drops the oldest games.
		Array.Sort(sg.savedGames, delegate(SavedGame x, SavedGame y) { return y.startedAt.CompareTo(x.startedAt); });
		if (sg.savedGames.Length > 100) {
			for (var i = 100; i < sg.savedGames.Length; i++) {
				// Each dropped game's per-game prefs are deleted before the array is cut.
				RemoveSavedGame(sg.savedGames[i]);
			}
			Array.Resize<SavedGame>(ref sg.savedGames, 100);
		}
		savedGamesPrefs.Save();
	}

	private static void RemoveSavedGame (SavedGame savedGame) { 
		Prefs.RemovePrefs ("save-" + savedGame.gameId);
		// Image files of collection -1 are deleted only when no other stored game uses the same
		// image index.
		if (savedGame.imageNid == -1 && !(sg.savedGames.Any(s => s.gameId != savedGame.gameId && s.imageNid == -1 && s.imageIndex == savedGame.imageIndex))) {
			// No more array images exist, remove it
			var collection = Main.collections[-1];
			var imgName = savedGame.imageIndex.ToString();
			if (File.Exists(collection.imagesPath + imgName + ".jpg")) File.Delete(collection.imagesPath + imgName + ".jpg");
			if (File.Exists(collection.previewsPath + imgName + "@2x.jpg")) File.Delete(collection.previewsPath + imgName + "@2x.jpg");
			if (File.Exists(collection.previewsPath + imgName + ".jpg")) File.Delete(collection.previewsPath + imgName + ".jpg");
		}
	}
}
