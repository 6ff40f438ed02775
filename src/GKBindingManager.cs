/*
 * Singleton MonoBehaviour that moves results from native code and worker threads onto Unity's main
 * thread. It also rebroadcasts app lifecycle, reachability and album-save results as static
 * events. GKBinding.LoadTextures fills the queue from a pool thread, and Update drains it each
 * frame in FIFO order. Downloads started by GKBinding stay in the static downloaders table under
 * their string key until a complete or error message removes them.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class GKBindingManager : MonoBehaviour {
	public static GKBindingManager instance;
	public static int downloadersKey = 0;
	public static Dictionary<string, Downloader> downloaders = new Dictionary<string, Downloader>();

	public static event Action onApplicationDidBecomeActive;
	public static event Action onApplicationWillResignActive;
	public static event Action<NetworkReachability> onReachabilityChangedNotification;

	public static event Action<int> onSaveToAlbumFinished;

	public class Downloader {
		public string path;
		public Action<string> onComplete;
		public Action<string> onError;
		public Action<int, int, int> onProgress;
	}

	/// <summary>
	/// It is synchronized because entries are enqueued from a pool thread while Update dequeues on
	/// the main thread.
	/// </summary>
	public Queue queue = Queue.Synchronized(new Queue(16));

	/// <summary>
	/// Creates the single instance as a component the first time the type is used.
	/// </summary>
	static GKBindingManager() {
		if (instance == null) {
			instance = GameKit.AddComponent<GKBindingManager>();
		}

	}

	public IEnumerator LoadAudio(string url, Action<AudioClip> onComplete, Action<string> onError) {
		string u;
		if (!url.StartsWith("jar:file") && !url.StartsWith("http") && !url.StartsWith("file:")) {
			u = "file://" + GKResources.EscapePath(url);
		} else {
			u = url;
		}

		var www = new WWW(u);

		yield return www;


		if (www.error != null) {
			if (onError != null)
				onError(www.error);
		}
		else {
			onComplete(www.GetAudioClip(false, false));
		}
		www.Dispose();
	}

	public static void Init() {
	}

	void Update() {
		// Action entries are run directly; every other entry must be an object[] of a resource and
		// a native image index.
		while (queue.Count > 0) {
			var item = queue.Dequeue();
			// A batch's completion comes after its images.
			if (item is Action) { ((Action)item)(); continue; }
			var data = (object[])item;
			var resource = (GKResources.Resource)data[0];
			var index = (int)data[1];

			if (index >= 0) {
				// A fresh placeholder texture provides the GL id that the decoded image is
				// uploaded into; the packed size is split as in GKBinding.LoadTexture.
				resource.texture = new Texture2D(1, 1, TextureFormat.Alpha8, resource.mipmaps);
				resource.textureId = resource.texture.GetNativeTextureID();
				var v = GKBinding.LoadTextureIntoGL(index, resource.textureId, resource.mipmaps ? 1 : 0);
				resource.textureWidth = (v >> 16);
				resource.textureHeight = (v & 0x7FFF);
			}
			else {
				resource.error = "File not found!";
			}
			resource.Completed();
		}
	}

	public void ApplicationDidBecomeActiveNotification() {
		if (onApplicationDidBecomeActive != null) {
			onApplicationDidBecomeActive();
		}
	}

	public void ApplicationWillResignActiveNotification() {
		if (onApplicationWillResignActive != null) {
			onApplicationWillResignActive();
		}
	}

	public void ReachabilityChangedNotification(string isReachable) {
		if (onReachabilityChangedNotification != null) {
			// The string "no" means not reachable; any other value uses Unity's current
			// reachability.
			var n = isReachable == "no" ? NetworkReachability.NotReachable : Application.internetReachability;
			Debug.Log("Reachability changed: " + n);
			onReachabilityChangedNotification(n);
		}
	}

	public void SaveToAlbumFinished(string errorCode) {
		if (onSaveToAlbumFinished != null) {
			// A null or empty code reports 0; otherwise the string is parsed as an int.
			onSaveToAlbumFinished(errorCode == null || errorCode.Length == 0 ? 0 : int.Parse(errorCode)); 
		}
	}

	public IEnumerator DownloadBytes(string url, Action<byte[]> onComplete, Action<string> onError) {
		var www = new WWW(url);

		yield return www;

		if (www.error != null) {
			if (onError != null)
				onError(www.error);
		} else {
			onComplete(www.bytes);
		}
		www.Dispose();
	}

	public void GKBindingDownloadProgress(string data) {
		// Fields are separated by character 127: the download key, bytes written, then total
		// bytes.
		var a = data.Split((char)127);
		var w = int.Parse(a[1]);
		var t = int.Parse(a[2]);

		Downloader dl;
		if (downloaders.TryGetValue(a[0], out dl)) {
			// Percent uses integer division, so 50 of 200 gives 25; an unknown total of 0 gives 0.
			dl.onProgress(t > 0 ? (int)(100L * w / t) : 0, w, t);
		}

	}

	public void GKBindingDownloadComplete(string data) {
		Downloader dl;
		// The key is the whole message; the entry is removed only after onComplete has run.
		if (downloaders.TryGetValue(data, out dl)) {
			dl.onComplete(dl.path);
			downloaders.Remove(data);
		}

	}

	public void GKBindingDownloadError(string data) {
		Debug.LogError("DOWNLOAD ERROR: " + data);
		// Fields are the download key and the error message, separated by character 127.
		var a = data.Split((char)127);
		Downloader dl;
		if (downloaders.TryGetValue(a[0], out dl)) {
			dl.onError(a[1]);
			downloaders.Remove(a[0]);
		}

	}

	/// <summary>
	/// Pause and resume raise the same events as the resign-active and become-active notifications.
	/// </summary>
	private void OnApplicationPause(bool pause) {
		if (!pause && onApplicationDidBecomeActive != null) {
			onApplicationDidBecomeActive();
		}
		else
			if (pause && onApplicationWillResignActive != null) {
				onApplicationWillResignActive();
			}
	}
}
