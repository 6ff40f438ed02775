/*
 * A small on-screen music player that plays tracks either from a list set by SetMusicList or from
 * the numbered mp3 files in collections' music folders, whose ids it keeps in PlayerPrefs. Awake
 * wires the buttons. Play, driven by the buttons and by AddCollection, resolves the current track
 * and hands its path to the GKMusic component. Update redraws the title with a position counter.
 * InitCollections restores the ids and counters from PlayerPrefs only while neither a list nor ids
 * are loaded, so most methods call it first.
 */
using UnityEngine;
using System.Collections;

public class MusicPlayer : MonoBehaviour {

	public static MusicPlayer instance;

	// Nonstatic
	public GKBase prevButton;
	public GKBase nextButton;
	public GKBase playButton;
	public GKBase pauseButton;
	public GKBase getMoreMusicButton;
	public GKText titleText;
	public GKMusic music;

	private ArrayList musicList;
	private const string EXTENSION = ".mp3";
	private int totalMusic;
	/// <summary>
	/// 1-based position shown as position/total in the title; it moves separately from currentMusic
	/// and wraps over totalMusic.
	/// </summary>
	private int currentMusicIndex = 1;
	private float timer;
	private string title;
	private int[] collectionsIds;
	/// <summary>
	/// Packs the collection slot and the track as slot * 1000 + offset, where offset is the 0-based
	/// track number; e.g. 2004 means file 5.mp3 of the collection at collectionsIds[2].
	/// </summary>
	private int currentMusic;

	private void Awake(){
		instance = this;

		nextButton.onTap+=delegate{
			currentMusic++;
			// Wraps from the last track to the first: with 5 tracks, 5 % 5 + 1 = 1, while 3 % 5 +
			// 1 = 4.
			currentMusicIndex = currentMusicIndex % totalMusic + 1;
			title = string.Empty;
			Play();
		};

		prevButton.onTap+=delegate{
			currentMusic--;
			if (currentMusic < 0){
				// Stepping back from 0 jumps to offset 999 of the last slot; if no file exists
				// there, Play(false) resolves it to that collection's last track.
				currentMusic = (collectionsIds.Length - 1) * 1000 + 999;
			}
			currentMusicIndex--;
			if (currentMusicIndex == 0) {
				currentMusicIndex = totalMusic;
			}
			title = string.Empty;
			Play(false);
		};

		playButton.onTap+=delegate{
			if (GKMusic.globalMute) {
				GKMusic.globalMute = false;
			}
			music.mute = false;
			playButton.gameObject.SetActive(false);
			pauseButton.gameObject.SetActive(true);
		};

		pauseButton.onTap+=delegate{
			music.mute = true;
			playButton.gameObject.SetActive(true);
			pauseButton.gameObject.SetActive(false);
		};

		getMoreMusicButton.onTap+=delegate{
			Bundle bundle = null;
			// When several bundles are titled Music the loop keeps the last one; with none, the
			// bundles list opens instead.
			foreach (var b in Main.bundles) {
				if (b.title == "Music") bundle = b;
			}
			if (bundle != null) {
				GameRefs.instance.gameWindow.SwitchTo(GameRefs.instance.bundleWindow, GKWindow.Switch.Fade, GameRefs.instance.gameWindow.argumentCopy.Set(0, bundle));
			} else {
				GameRefs.instance.gameWindow.SwitchTo(GameRefs.instance.bundlesWindow, GKWindow.Switch.Fade, null);
			}
		};
	}

	public void AddCollection(Collection c){
		if (c != null) {
			// A collection counts only if its folder has 1.mp3; tracks are counted from 1 without
			// gaps.
			if (c.musicPath != null && c.musicPath.Length > 1 && GKBinding.FileExists(c.musicPath + "/1.mp3")) {
				// Loads the stored ids first so the new id is appended to them; when
				// InitCollections is the caller, the ids are already non-null and this call does
				// nothing.
				InitCollections();
				System.Array.Resize(ref collectionsIds, collectionsIds.Length + 1);
				collectionsIds[collectionsIds.Length-1] = c.id;

				PlayerPrefs.SetString("music-player-collections", string.Join(",", System.Array.ConvertAll(collectionsIds, i => i.ToString())));

				totalMusic++;
				// Counts 2.mp3, 3.mp3 and so on up to 999.mp3, stopping at the first gap, so a
				// folder with 1, 2 and 4 adds two tracks.
				for (var i = 2; i < 1000; i++) {
					if (GKBinding.FileExists(c.musicPath + "/" + i + EXTENSION)) {
						totalMusic++;
					} else {
						break;
					}
				}
				PlayerPrefs.SetInt("music-player-total-music", totalMusic);
				// Starts playback only when nothing is playing yet.
				if (GameRefs.instance.musicPlayer.music.audio == null || !GameRefs.instance.musicPlayer.music.audio.isPlaying) {
					GameRefs.instance.musicPlayer.Play();
				}
			}
		}
	}

	public void RemoveCollection(Collection c){
		if (c.musicPath != null && GKBinding.FileExists(c.musicPath + "/1.mp3")) {
			Stop();

			collectionsIds = System.Array.FindAll(collectionsIds, i => i != c.id);

			PlayerPrefs.SetString("music-player-collections", string.Join(",", System.Array.ConvertAll(collectionsIds, i => i.ToString())));

			// Subtracts the same contiguous count AddCollection added, then restarts from the
			// first track of slot 0.
			totalMusic--;
			for (var i = 2; i < 1000; i++) {
				if (GKBinding.FileExists(c.musicPath + "/" + i + EXTENSION)) {
					totalMusic--;
				} else {
					break;
				}
			}

			currentMusic = 0;
			currentMusicIndex = 1;
			PlayerPrefs.SetInt("music-player-total-music", totalMusic);
			PlayerPrefs.SetInt("music-player-current-music", currentMusic);
			PlayerPrefs.SetInt("music-player-current-music-index", currentMusicIndex);
		}
	}

	public void Init(){
		InitCollections();
		gameObject.SetActive(false);

		transform.localPosition = new Vector3(0f, -3f * Main.scale);

		getMoreMusicButton.gameObject.SetActive(Main.collections != null);
	}

	public void SetMusicList (ArrayList list) {
		// Only the first non-null list is taken; a null list or any later call leaves musicList as
		// it is but sets totalMusic to 0.
		if (list != null && musicList == null) {
			musicList = list;
			totalMusic = list.Count;
			currentMusic = 0;
			currentMusicIndex = 1;
		} else totalMusic = 0;
		PlayerPrefs.SetInt("music-player-total-music", totalMusic);
	}
	
	public void Play(bool forward = true){
		InitCollections();
		if (totalMusic != 0 && musicList != null) {
			music.Stop(delegate{
				// The list branch uses only the running index: currentMusicIndex 1 picks element
				// 0.
				var obj = musicList[(currentMusicIndex -1) % musicList.Count] as Hashtable;
				title = obj["title"] as string;
				music.audioPath = obj["url"] as string;
				music.Play();
			});
			if (gameObject.activeSelf) {
				// The play button shows while muted, the pause button otherwise.
				playButton.gameObject.SetActive(music.mute);
				pauseButton.gameObject.SetActive(!music.mute);
			}
		} else if (totalMusic != 0 && Main.collections != null){
			Collection collection;
			// The modulo wraps a slot past the last id back to slot 0, so stepping forward past
			// the last collection restarts at the first.
			if (Main.collections.TryGetValue(collectionsIds[(currentMusic/1000) % collectionsIds.Length], out collection) && collection.musicPath != null) {
				int nextMusicIndex = (currentMusic%1000) + 1;
				// A missing file means the offset ran past this collection's tracks.
				while (!GKBinding.FileExists(collection.musicPath + "/" + nextMusicIndex + EXTENSION)) {
					if (forward) {
						// Rounds up to offset 0 of the next slot, e.g. 1007 becomes 2000.
						currentMusic = currentMusic + 1000 - (currentMusic%1000);
						if (currentMusic % 1000 >= collectionsIds.Length) {
							currentMusic = 0;
						}
						// Go to next collection from the beginning
					} else {
						nextMusicIndex = 1;
						while (GKBinding.FileExists(collection.musicPath + "/" + nextMusicIndex + EXTENSION)) {
							nextMusicIndex++;
						}
						// Counting files from 1 until a gap leaves nextMusicIndex at count + 1, so
						// the offset becomes count - 1, the last track; e.g. with 6 tracks, 1999
						// becomes 1005.
						currentMusic = currentMusic - (currentMusic % 1000) + (nextMusicIndex - 2);
					}
					// Retries with the corrected position; the return skips the rest of this call.
					Play(forward);
					return;
				}

				PlayerPrefs.SetInt("music-player-current-music", currentMusic);
				PlayerPrefs.SetInt("music-player-current-music-index", currentMusicIndex);
				// Copied into a local so the callback passed to music.Stop reads the resolved
				// track number.
				var nmi = nextMusicIndex;
				music.Stop(delegate{
					if (GKBinding.FileExists(collection.musicPath + "/" + nmi + ".txt")) {
						title = GKBinding.ReadFile(collection.musicPath + "/" + nmi + ".txt") + "                ";
					}
					music.audioPath = collection.musicPath + "/" + nmi + EXTENSION;
					music.Play();
				});
				if (gameObject.activeSelf) {
					playButton.gameObject.SetActive(music.mute);
					pauseButton.gameObject.SetActive(!music.mute);
				}
			}
		}
	}

	public void Stop () {
		music.Stop();
		if (gameObject.activeSelf) {
			playButton.gameObject.SetActive(music.mute);
			pauseButton.gameObject.SetActive(!music.mute);
		}
	}
	
	public void Show () {
		if (totalMusic != 0) {
			gameObject.SetActive(true);

			playButton.gameObject.SetActive(music.mute);
			pauseButton.gameObject.SetActive(!music.mute);

			transform.localPosition = new Vector3(0f, 3f * Main.scale);
			// Starts above the screen at 3 * scale and slides down to 0.4 * scale when the status
			// bar is visible, otherwise to 0.
			transform.Move(0.25f).ToY(Main.statusBarVisible ? 0.4f * Main.scale : 0f).Start();
		} else {
			gameObject.SetActive(false);
		}
	}
	
	public void Hide () {
		// Slides back up to 3 * scale and deactivates only once the move completes.
		transform.Move(0.25f).ToY(3f * Main.scale).OnComplete(delegate{
			gameObject.SetActive(false);
		}).Start();
	}

	private void InitCollections(){
		// After this runs, collectionsIds stays non-null, and a loaded music list blocks it
		// entirely.
		if (collectionsIds == null && musicList == null) {
			title = string.Empty;
			timer = 0f;

			var ids = PlayerPrefs.GetString("music-player-collections", string.Empty);
			if (ids.Length > 0) {
				collectionsIds = System.Array.ConvertAll(ids.Split(','), int.Parse);
			} else {
				// With nothing stored, the counters are reset and every current collection is
				// added, each addition writing the new ids and totals to PlayerPrefs.
				collectionsIds = new int[0];
				totalMusic = 0;
				currentMusic = 0;
				PlayerPrefs.SetInt("music-player-total-music", 0);
				PlayerPrefs.SetInt("music-player-current-music", 0);
				PlayerPrefs.SetInt("music-player-current-music-index", 1);
				
				if (Main.collections != null) {
					foreach (var collection in Main.collections.Values) {
						AddCollection(collection);
					}
				}
			}

			// Reads back totals either just written by AddCollection or kept from an earlier
			// session.
			totalMusic = PlayerPrefs.GetInt("music-player-total-music", 0);
			currentMusic = PlayerPrefs.GetInt("music-player-current-music", 0);
			currentMusicIndex = PlayerPrefs.GetInt("music-player-current-music-index", 1);
		}
	}
	
	private void Update () {
		// Does nothing until a title has been set, even an empty one.
		if (title == null) return;

		timer -= Time.deltaTime;
		if (timer <= 0f) {
			// Redraws at most every 0.25 s; adding rather than resetting keeps that cadence after
			// a long frame.
			timer += 0.25f;

			if (title.Length > 0) {
				titleText.text = "%c808080" + currentMusicIndex + "/" + totalMusic + " %cffffff" + title;
			} else titleText.text = string.Empty;
		}
	}
}
