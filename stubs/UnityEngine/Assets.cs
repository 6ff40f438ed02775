// Stand-in for the Unity engine: Resources, WWW and AssetBundle.
//
// AssetBundle file format (a .unity3d file of this stand-in): UTF-8 JSON, one object whose keys are
// entry names. Each entry is an object with "$type" (a UnityEngine or game type name, e.g.
// "JigsawMask", "Texture2D") and the values of its public fields: numbers, strings, bools, arrays,
// nested objects for [Serializable] classes; a Vector2 as [x,y], a Vector3 as [x,y,z]; a byte[] as a
// base64 string; a field of a UnityEngine.Object type (e.g. Texture2D) as a string naming another
// entry of the same file. A Texture2D entry is {"$type":"Texture2D","width":W,"height":H}.
// Example: {"data":{"$type":"JigsawMask","width":1024,"maskTexture":"mask"},
//           "mask":{"$type":"Texture2D","width":1024,"height":768}}
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UnityEngine {
	public static class Resources {
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		static readonly string[] images = { ".png", ".jpg", ".jpeg" }, sounds = { ".wav", ".mp3", ".ogg" }, texts = { ".txt", ".bytes", ".json", ".csv", ".xml" };
		internal static Object FromFile(string file, Type type) {
			string ext = Path.GetExtension(file).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(file);
			if (images.Contains(ext) && type.IsAssignableFrom(typeof(Texture2D))) {
				var t = new Texture2D(2, 2) { name = name };
				return t.LoadImage(File.ReadAllBytes(file)) ? t : null;
			}
			if (sounds.Contains(ext) && type.IsAssignableFrom(typeof(AudioClip))) return AudioClip.FromBytes(name, File.ReadAllBytes(file));
			if (texts.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file)) { name = name };
			return null;
		}
		// Loads Assets/Resources/<path>.<ext>; the same asset comes back until it is unloaded.
		public static Object Load(string path, Type type) {
			string dir = Path.Combine(Path.Combine(Application.dataPath, "Resources"), Path.GetDirectoryName(path) ?? "");
			if (!Directory.Exists(dir)) return null;
			foreach (string f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f, StringComparer.Ordinal)) {
				lock (loaded) {
					Object o;
					if (loaded.TryGetValue(f, out o) && o != null && type.IsInstanceOfType(o)) return o;
					if ((o = FromFile(f, type)) != null) return loaded[f] = o;
				}
			}
			return null;
		}
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static void UnloadAsset(Object asset) {
			if ((object)asset == null) return;
			lock (loaded) foreach (var k in loaded.Where(kv => ReferenceEquals(kv.Value, asset)).Select(kv => kv.Key).ToList()) loaded.Remove(k);
		}
		/// <summary>
		/// Nothing is unloaded here and the returned operation is already finished; in Unity this
		/// frees assets that nothing references and the operation completes later.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
	}

	// Files (file://, jar:file://<apk>!/assets/X, plain paths) are read at once; http(s) downloads on a
	// background thread, and isDone turns true when it has finished.
	public class WWW : IDisposable {
		public readonly string url;
		public ThreadPriority threadPriority = ThreadPriority.Normal;
		volatile bool done;
		volatile string err;
		byte[] data;
		long got, total = -1;
		AssetBundle bundle;
		public WWW(string url) {
			this.url = url;
			if (url.StartsWith("http://") || url.StartsWith("https://")) new Thread(Download) { IsBackground = true }.Start();
			else {
				string p = url;
				int apk = p.IndexOf("!/assets/");
				if (p.StartsWith("jar:file://") && apk >= 0) p = Path.Combine(Application.streamingAssetsPath, p.Substring(apk + 9));
				else if (p.StartsWith("file://")) p = p.Substring(7);
				p = Uri.UnescapeDataString(p);
				try { data = File.ReadAllBytes(p); got = total = data.Length; } catch (Exception e) { err = "Couldn't open file " + p + ": " + e.Message; }
				done = true;
			}
		}
		// Loads like new WWW(url): the stand-in keeps no download cache.
		public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }
		void Download() {
			try {
				var req = (HttpWebRequest)WebRequest.Create(url);
				using (var resp = req.GetResponse()) using (var s = resp.GetResponseStream()) {
					total = resp.ContentLength;
					var m = new MemoryStream();
					var buf = new byte[65536];
					for (int n; (n = s.Read(buf, 0, buf.Length)) > 0; Interlocked.Add(ref got, n)) m.Write(buf, 0, n);
					data = m.ToArray();
				}
			} catch (WebException e) {
				var r = e.Response as HttpWebResponse;
				err = r != null ? (int)r.StatusCode + " " + r.StatusDescription : e.Message;
			} catch (Exception e) { err = e.Message; }
			done = true;
		}
		public bool isDone { get { return done; } }
		public float progress { get { return done ? 1f : total > 0 ? (float)Interlocked.Read(ref got) / total : 0f; } }
		public string error { get { return done ? err : null; } }
		public byte[] bytes { get { return done && data != null ? data : new byte[0]; } }
		/// <summary>
		/// The threeD and stream arguments are ignored here; in Unity they set whether the clip
		/// plays as 3D sound and whether it streams.
		/// </summary>
		public AudioClip GetAudioClip(bool threeD, bool stream) { return AudioClip.FromBytes(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(url.Split('?')[0])), bytes); }
		public AssetBundle assetBundle { get { return bundle ?? (bundle = done && data != null ? AssetBundle.FromBytes(data) : null); } }
		/// <summary>
		/// Only the downloaded bytes are dropped here and a running download thread goes on
		/// reading; Unity's Dispose also aborts a download that is still in progress.
		/// </summary>
		public void Dispose() { data = null; }
	}

	public static class Caching {
		public static int expirationDelay = 150 * 24 * 3600;
	}

	public class AssetBundle : Object {
		Dictionary<string, object> entries;
		readonly Dictionary<string, Object> built = new Dictionary<string, Object>();
		internal static AssetBundle FromBytes(byte[] data) {
			try {
				var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
				return new AssetBundle { entries = (Dictionary<string, object>)json.DeserializeObject(new TextAsset(data).text) };
			} catch (Exception e) {
				Debug.Log("AssetBundle: not a bundle: " + e.Message);
				return null;
			}
		}
		public bool Contains(string name) { return entries != null && entries.ContainsKey(name); }
		public Object Load(string name) { return Load(name, typeof(Object)); }
		public Object Load(string name, Type type) { Object o = Build(name); return o != null && type.IsInstanceOfType(o) ? o : null; }
		public void Unload(bool unloadAllLoadedObjects) {
			if (unloadAllLoadedObjects) foreach (Object o in built.Values) Destroy(o);
			built.Clear();
			entries = null;
		}
		Object Build(string name) {
			Object o;
			if (!Contains(name)) return null;
			if (built.TryGetValue(name, out o)) return o;
			var e = (Dictionary<string, object>)entries[name];
			Type t = EngineHost.FindType((string)e["$type"]);
			if (t == null) return null;
			if (t == typeof(Texture2D)) o = new Texture2D(Convert.ToInt32(e["width"]), Convert.ToInt32(e["height"]));
			else if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
			else o = (Object)Activator.CreateInstance(t, true);
			o.name = name;
			built[name] = o;
			if (!(o is Texture)) Fill(o, e);
			return o;
		}
		void Fill(object target, Dictionary<string, object> values) {
			foreach (var kv in values) {
				var f = target.GetType().GetField(kv.Key);
				if (f != null && !f.IsStatic) f.SetValue(target, Value(kv.Value, f.FieldType));
			}
		}
		object Value(object v, Type t) {
			if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
			if (typeof(Object).IsAssignableFrom(t)) return v is string ? Build((string)v) : null;
			if (t == typeof(byte[]) && v is string) return Convert.FromBase64String((string)v);
			var list = v as object[];
			if (t == typeof(Vector2)) return new Vector2(F(list[0]), F(list[1]));
			if (t == typeof(Vector3)) return new Vector3(F(list[0]), F(list[1]), F(list[2]));
			if (t.IsArray && list != null) {
				var a = Array.CreateInstance(t.GetElementType(), list.Length);
				for (int i = 0; i < list.Length; i++) a.SetValue(Value(list[i], t.GetElementType()), i);
				return a;
			}
			var dict = v as Dictionary<string, object>;
			if (dict != null) { object o = Activator.CreateInstance(t, true); Fill(o, dict); return o; }
			if (t.IsEnum) return v is string ? Enum.Parse(t, (string)v) : Enum.ToObject(t, Convert.ToInt64(v));
			return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
		}
		static float F(object v) { return Convert.ToSingle(v, CultureInfo.InvariantCulture); }
	}
}
