// Stand-in for the Unity engine: Time, Input, Screen, Application, PlayerPrefs, Debug, Random and the Android UnityPlayer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine {

public static class Time {
	static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
	/// <summary>
	/// A fixed 1/60 s whatever time really passes, unlike Unity, which measures each frame.
	/// Time.time moves only through Advance.
	/// </summary>
	public static float deltaTime { get { return 1f / 60; } }
	public static float time { get; private set; }
	public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
	public static int renderedFrameCount { get { return EngineHost.frame; } }
	internal static void Advance(float dt) { time += dt; }
}

public struct Touch {
	public int fingerId, tapCount;
	public Vector2 position, deltaPosition;
	public TouchPhase phase;
}

// Fed by EngineHost: each finger changes phase at most once a frame (moves merge, later events wait a frame);
// finger 0 is also mouse button 0. A key pressed is down for one frame and up the next.
public static class Input {
	struct Ev { public int f; public TouchPhase ph; public Vector2 p; }
	static readonly List<Ev> events = new List<Ev>();
	static readonly List<KeyCode> keys = new List<KeyCode>();
	static List<Touch> cur = new List<Touch>();
	static Touch[] all = new Touch[0];
	static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
	static float lastEnd = -1;
	static Vector2 lastEndPos;
	static int lastTaps;
	static bool mDown, mUp, mHeld;

	public static bool multiTouchEnabled { get; set; } = true;
	public static Touch[] touches { get { return (Touch[])all.Clone(); } }
	public static int touchCount { get { return all.Length; } }
	public static Touch GetTouch(int index) { return all[index]; }
	public static Vector3 mousePosition { get; private set; }
	/// <summary>
	/// Only button 0 ever reports anything; Unity also reports buttons 1 and 2.
	/// </summary>
	public static bool GetMouseButton(int button) { return button == 0 && mHeld; }
	public static bool GetMouseButtonDown(int button) { return button == 0 && mDown; }
	public static bool GetMouseButtonUp(int button) { return button == 0 && mUp; }
	public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
	public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }

	internal static void Post(int finger, TouchPhase phase, Vector2 p) { lock (events) events.Add(new Ev { f = finger, ph = phase, p = p }); }
	internal static void PostKey(KeyCode key) { lock (events) keys.Add(key); }

	internal static void Update() {
		var next = new List<Touch>();
		foreach (var t0 in cur)
			if (t0.phase != TouchPhase.Ended && t0.phase != TouchPhase.Canceled) {
				var t = t0; t.phase = TouchPhase.Stationary; t.deltaPosition = Vector2.zero; next.Add(t);
			}
		lock (events) {
			var held = new HashSet<int>();
			var rest = new List<Ev>();
			foreach (var e in events) {
				int i = next.FindIndex(t => t.fingerId == e.f);
				if (held.Contains(e.f) || i >= 0 && next[i].phase != TouchPhase.Stationary && (next[i].phase != TouchPhase.Moved || e.ph != TouchPhase.Moved)) {
					held.Add(e.f); rest.Add(e); continue;
				}
				if (e.ph == TouchPhase.Began) {
					// Android counts a tap as repeated when it starts within 0.3 s and 100 dp of the last one's end.
					bool again = Time.time - lastEnd <= 0.3f && (e.p - lastEndPos).magnitude < 100 * Screen.dpi / 160;
					var t = new Touch { fingerId = e.f, position = e.p, phase = TouchPhase.Began, tapCount = again ? lastTaps + 1 : 1 };
					if (i >= 0) next[i] = t; else next.Add(t);
				} else if (i >= 0) {
					var t = next[i];
					t.deltaPosition += e.p - t.position;
					t.position = e.p;
					t.phase = e.ph;
					if (e.ph == TouchPhase.Ended) { lastEnd = Time.time; lastEndPos = e.p; lastTaps = t.tapCount; }
					next[i] = t;
				}
			}
			events.Clear();
			events.AddRange(rest);
			up = down;
			down = new HashSet<KeyCode>();
			var later = new List<KeyCode>();
			foreach (var k in keys) if (up.Contains(k) || !down.Add(k)) later.Add(k);
			keys.Clear();
			keys.AddRange(later);
		}
		cur = next;
		all = (multiTouchEnabled ? next : next.Take(1)).ToArray();
		int m = next.FindIndex(t => t.fingerId == 0);
		if (m >= 0) mousePosition = next[m].position;
		mDown = m >= 0 && next[m].phase == TouchPhase.Began;
		mUp = m >= 0 && next[m].phase == TouchPhase.Ended;
		mHeld = m >= 0 && !mUp;
	}
}

public struct Resolution {
	public int width, height, refreshRate;
}

public static class Screen {
	public static int width { get; internal set; } = 1024;
	public static int height { get; internal set; } = 768;
	/// <summary>
	/// Always 160, unlike Unity, which reports the device's density. With it, the repeat-tap
	/// distance in Input.Update is 100 * 160 / 160 = 100 pixels.
	/// </summary>
	public static float dpi { get { return 160; } }
	public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
}

public static class Application {
	static readonly byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNoaGgAAAMEAYFL09IQAAAAAElFTkSuQmCC");
	public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
	public static bool isEditor { get { return false; } }
	public static bool isPlaying { get { return true; } }
	public static bool genuine { get { return true; } }
	public static bool genuineCheckAvailable { get { return false; } }
	public static string persistentDataPath { get; private set; }
	public static string temporaryCachePath { get; private set; }
	public static string dataPath { get; private set; }
	public static string streamingAssetsPath { get; private set; }
	public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
	public static int targetFrameRate { get; set; } = -1;

	internal static void Init(string dataDir, string assetsDir) {
		persistentDataPath = Directory.CreateDirectory(Path.Combine(dataDir, "files")).FullName;
		temporaryCachePath = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
		dataPath = Path.GetFullPath(assetsDir);
		streamingAssetsPath = Path.Combine(dataPath, "StreamingAssets");
	}
	public static void Quit() {
		Debug.Log("Application.Quit");
		PlayerPrefs.Save();
		// Only logs, saves prefs and sets a flag for the host, whereas Unity's Quit ends the
		// player.
		EngineHost.QuitRequested = true;
	}
	/// <summary>
	/// Only logs the address; Unity opens it with the system's handler.
	/// </summary>
	public static void OpenURL(string url) { Debug.Log("Application.OpenURL " + url); }
	// The screen is not drawn, so the capture is a 1x1 placeholder PNG, written where Unity writes it.
	public static void CaptureScreenshot(string filename) {
		string path = Path.Combine(persistentDataPath, filename);
		File.WriteAllBytes(path, png);
		Debug.Log("Application.CaptureScreenshot " + path);
	}
}

// Kept as "type<TAB>key<TAB>value" lines (i, f or s; tabs, newlines and backslashes escaped) in the data folder.
public static class PlayerPrefs {
	static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();
	static string file;

	static PlayerPrefs() { AppDomain.CurrentDomain.ProcessExit += (s, e) => Save(); }
	internal static void Load(string path) {
		file = path;
		lock (prefs) {
			prefs.Clear();
			if (!File.Exists(path)) return;
			foreach (var line in File.ReadAllLines(path)) {
				var p = line.Split(new[] { '\t' }, 3);
				if (p.Length < 3) continue;
				string v = Unescape(p[2]);
				prefs[Unescape(p[1])] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : (object)v;
			}
		}
	}
	public static void Save() {
		if (file == null) return;
		var sb = new StringBuilder();
		lock (prefs)
			foreach (var kv in prefs)
				sb.Append(kv.Value is int ? "i" : kv.Value is float ? "f" : "s").Append('\t').Append(Escape(kv.Key)).Append('\t')
					.Append(Escape(kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))).Append('\n');
		File.WriteAllText(file, sb.ToString());
	}
	static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
	static string Unescape(string s) {
		return Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
	}
	static T Get<T>(string key, T defaultValue) { lock (prefs) return prefs.TryGetValue(key, out var v) && v is T t ? t : defaultValue; }
	static void Set(string key, object value) { lock (prefs) prefs[key] = value; }

	public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
	public static float GetFloat(string key, float defaultValue = 0) { return Get(key, defaultValue); }
	public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
	public static void SetInt(string key, int value) { Set(key, value); }
	public static void SetFloat(string key, float value) { Set(key, value); }
	public static void SetString(string key, string value) { Set(key, value); }
	public static bool HasKey(string key) { lock (prefs) return prefs.ContainsKey(key); }
}

public static class Debug {
	static void Write(string kind, object message) { Console.WriteLine(kind + ": " + message); }
	public static void Log(object message) { Write("Log", message); }
	public static void LogError(object message) { Write("Error", message); }
	public static void LogException(Exception exception) { Write("Exception", exception.ToString().Replace("\r", "").Replace("\n", " | ")); }
}

public static class Random {
	static readonly object gate = new object();
	/// <summary>
	/// Seeded with 0, so each run repeats the same numbers until seed is set. Unity seeds its
	/// generator differently on each launch.
	/// </summary>
	static System.Random rng = new System.Random(0);
	public static int seed { set { lock (gate) rng = new System.Random(value); } }
	// In [0, 1], both ends included.
	public static float value { get { lock (gate) return (float)(rng.Next() / (double)(int.MaxValue - 1)); } }
	public static int Range(int min, int max) { lock (gate) return max > min ? rng.Next(min, max) : min; }
	public static float Range(float min, float max) { return min + (max - min) * value; }
}
}

namespace com.unity3d.player {
public class UnityPlayer {
	// Thread-safe: delivered on the next frame, like the Android player's UnitySendMessage.
	public static void UnitySendMessage(string gameObject, string methodName, string message) {
		UnityEngine.EngineHost.Post(() => {
			var go = UnityEngine.GameObject.Find(gameObject);
			if (go == null) UnityEngine.Debug.LogError("UnitySendMessage: object " + gameObject + " not found");
			else go.SendMessage(methodName, message);
		});
	}
}
}
