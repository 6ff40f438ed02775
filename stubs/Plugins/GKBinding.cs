// Stands in for the game's Android Java plugin com.gkbinding.GKBinding, which AndroidJavaClass
// finds by this full name: packaged files (the streaming assets folder stands for the APK's
// assets), background downloads answered through UnitySendMessage to "GameKit", the status bar
// and a music player that logs what it plays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using com.unity3d.player;

namespace com.gkbinding {
	public class GKBinding {
		static GKBinding _instance;

		// Tells the native library where the packaged files are, as the plugin hands it the asset manager.
		[DllImport("gkbinding")]
		static extern void SetAssetsPath(string path);

		public static GKBinding instance() {
			if (_instance == null) {
				_instance = new GKBinding();
				SetAssetsPath(Application.streamingAssetsPath);
			}
			return _instance;
		}

		static string Asset(string path) {
			return Path.Combine(Application.streamingAssetsPath, path);
		}

		public void SetStatusBarHidden(bool hidden) {
			Debug.Log("GKBinding: status bar " + (hidden ? "hidden" : "shown"));
		}

		public string ReadFile(string path) {
			return File.Exists(Asset(path)) ? File.ReadAllText(Asset(path)) : null;
		}

		public byte[] ReadFileBytes(string path) {
			return File.Exists(Asset(path)) ? File.ReadAllBytes(Asset(path)) : null;
		}

		// Names of the files and folders in a packaged folder; none when it is missing.
		public string[] GetFilesList(string dir) {
			var d = Asset(dir);
			return Directory.Exists(d) ? Array.ConvertAll(Directory.GetFileSystemEntries(d), Path.GetFileName) : new string[0];
		}

		// Progress reports carry the bytes written since the previous report and the total
		// (-1 when the server names none).
		public void Download(string key, string url, string path) {
			new Thread(() => {
				try {
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (var response = WebRequest.Create(url).GetResponse())
					using (var input = response.GetResponseStream())
					using (var output = File.Create(path)) {
						var buffer = new byte[32768];
						int n;
						while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
							output.Write(buffer, 0, n);
							UnityPlayer.UnitySendMessage("GameKit", "GKBindingDownloadProgress", key + "\x7F" + n + "\x7F" + response.ContentLength);
						}
					}
					UnityPlayer.UnitySendMessage("GameKit", "GKBindingDownloadComplete", key);
				} catch (Exception e) {
					File.Delete(path);
					UnityPlayer.UnitySendMessage("GameKit", "GKBindingDownloadError", key + "\x7F" + e.Message);
				}
			}) { IsBackground = true }.Start();
		}

		class Music {
			public string path;
			public bool playing, loop;
			public int volume = 100;
		}

		static readonly List<Music> players = new List<Music>();

		static Music Player(int id) {
			lock (players) {
				return id >= 0 && id < players.Count ? players[id] : null;
			}
		}

		public static int LoadMusic(int inAssets, string path) {
			if (inAssets != 0) path = Asset(path);
			if (!File.Exists(path)) {
				Debug.Log("GKBinding: no music at " + path);
				return -1;
			}
			lock (players) {
				var id = players.IndexOf(null);
				if (id < 0) {
					id = players.Count;
					players.Add(null);
				}
				players[id] = new Music { path = path };
				return id;
			}
		}

		public static void Play(int id) {
			var m = Player(id);
			m.playing = true;
			Debug.Log("GKBinding: playing " + m.path + " at volume " + m.volume + (m.loop ? ", looped" : ""));
		}

		public static void Pause(int id) {
			Player(id).playing = false;
			Debug.Log("GKBinding: paused " + Player(id).path);
		}

		public static void Stop(int id) {
			Player(id).playing = false;
			Debug.Log("GKBinding: stopped " + Player(id).path);
		}

		public static int IsPlaying(int id) {
			return Player(id).playing ? 1 : 0;
		}

		public static void SetVolume(int id, int volume) {
			Player(id).volume = volume;
		}

		public static void SetLoop(int id, int loop) {
			Player(id).loop = loop != 0;
		}

		public static void Dispose(int id) {
			lock (players) {
				players[id] = null;
			}
		}
	}
}
