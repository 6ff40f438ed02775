// Stand-in for the Unity engine: renderers, meshes, materials, shaders, textures, text assets and
// audio as data holders (nothing is drawn or played), SystemInfo and Security.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine {
	public class Renderer : Component {
		public bool enabled = true;
		Material[] mats = new Material[0];
		bool own;
		public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { sharedMaterials = new[] { value }; } }
		public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])(value ?? new Material[0]).Clone(); own = false; } }
		// As in Unity, the first access to material(s) gives this renderer its own copies.
		public Material[] materials {
			get {
				if (!own) { mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); own = true; }
				return (Material[])mats.Clone();
			}
			set { sharedMaterials = value; own = true; }
		}
		public Bounds bounds {
			get {
				MeshFilter f = GetComponent<MeshFilter>();
				Bounds b = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
				return b.Transformed(transform.localToWorldMatrix);
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public class MeshFilter : Component {
		public Mesh sharedMesh;
		public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh()); } set { sharedMesh = value; } }
	}

	// Getters hand out copies, as Unity does; setting triangles recomputes the bounds.
	public class Mesh : Object {
		Vector3[] v = new Vector3[0];
		Vector2[] t0 = new Vector2[0], t1 = new Vector2[0];
		Color32[] c = new Color32[0];
		List<int[]> subs = new List<int[]> { new int[0] };
		public Bounds bounds;
		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
		public int vertexCount { get { return v.Length; } }
		public Vector3[] vertices { get { return Copy(v); } set { v = Copy(value); } }
		public Vector2[] uv { get { return Copy(t0); } set { t0 = Copy(value); } }
		public Vector2[] uv2 { get { return Copy(t1); } set { t1 = Copy(value); } }
		public Vector2[] uv1 { get { return uv2; } set { uv2 = value; } }
		public Color32[] colors32 { get { return Copy(c); } set { c = Copy(value); } }
		public Color[] colors { get { return c.Select(x => (Color)x).ToArray(); } set { c = (value ?? new Color[0]).Select(x => (Color32)x).ToArray(); } }
		public int subMeshCount {
			get { return subs.Count; }
			set { while (subs.Count < value) subs.Add(new int[0]); if (value > 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
		}
		public int[] triangles { get { return subs.SelectMany(s => s).ToArray(); } set { subs = new List<int[]> { Copy(value) }; RecalculateBounds(); } }
		public void SetTriangles(int[] tris, int submesh) { subs[submesh] = Copy(tris); RecalculateBounds(); }
		public void Clear() { v = new Vector3[0]; t0 = new Vector2[0]; t1 = new Vector2[0]; c = new Color32[0]; subs = new List<int[]> { new int[0] }; bounds = new Bounds(); }
		public void RecalculateBounds() {
			if (v.Length == 0) { bounds = new Bounds(); return; }
			Vector3 a = v[0], b = v[0];
			foreach (Vector3 p in v) { a = Vector3.Min(a, p); b = Vector3.Max(b, p); }
			bounds = new Bounds((a + b) * 0.5f, b - a);
		}
	}

	public class Shader : Object {
		static readonly Dictionary<string, Shader> all = new Dictionary<string, Shader>();
		public static int globalMaximumLOD = int.MaxValue;
		public int maximumLOD = int.MaxValue, renderQueue = 2000;
		/// <summary>
		/// Any name gives a shader: an unknown name makes and caches a new one, and later calls
		/// return that same object. Unity's Shader.Find instead returns null for a shader it cannot
		/// find.
		/// </summary>
		public static Shader Find(string name) {
			lock (all) { Shader s; if (!all.TryGetValue(name, out s) || s == null) all[name] = s = new Shader { name = name }; return s; }
		}
	}

	// Properties by name; a shader's usual defaults when unset (white _Color, unit texture scale).
	public class Material : Object {
		public Shader shader;
		int queue = -1;
		Dictionary<string, object> props = new Dictionary<string, object>();
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source) { shader = source.shader; queue = source.queue; props = new Dictionary<string, object>(source.props); name = source.name; }
		T Get<T>(string key, T def) { object o; return props.TryGetValue(key, out o) ? (T)o : def; }
		public void SetColor(string p, Color c) { props[p] = c; }
		public Color GetColor(string p) { return Get(p, p == "_Color" ? Color.white : Color.clear); }
		public void SetFloat(string p, float f) { props[p] = f; }
		public float GetFloat(string p) { return Get(p, 0f); }
		public void SetVector(string p, Vector4 v) { props[p] = v; }
		public void SetTexture(string p, Texture t) { props[p] = t; }
		public Texture GetTexture(string p) { return Get<Texture>(p, null); }
		public void SetTextureOffset(string p, Vector2 o) { props[p + "/offset"] = o; }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public int renderQueue { get { return queue >= 0 || shader == null ? queue : shader.renderQueue; } set { queue = value; } }
	}

	public class Texture : Object {
		protected int w, h;
		public int width { get { return w; } }
		public int height { get { return h; } }
		static int lastId;
		readonly int id = System.Threading.Interlocked.Increment(ref lastId);
		/// <summary>
		/// The id comes from a shared counter starting at 1, unique per texture in the process.
		/// Unity returns the graphics API's own texture handle instead.
		/// </summary>
		public int GetNativeTextureID() { return id; }
	}

	// Keeps its size and format only; an image loaded from bytes takes its size from the header.
	public class Texture2D : Texture {
		public TextureFormat format;
		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }
		/// <summary>
		/// The mipmap argument is ignored and no pixel storage is made, unlike Unity, which
		/// allocates the texture, with mip levels when asked.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipmap) { w = width; h = height; this.format = format; }
		public void SetPixel(int x, int y, Color c) { } // nothing reads pixels back: nothing is drawn
		/// <summary>
		/// Does nothing here, whereas Unity uploads the changed pixels to the graphics card.
		/// </summary>
		public void Apply() { }
		internal void Resize(int width, int height) { w = width; h = height; }
		static int BE(byte[] b, int i, int n) { int r = 0; for (int k = 0; k < n; k++) r = r << 8 | b[i + k]; return r; }
		// Takes the size from a PNG (IHDR) or JPEG (SOFn) header.
		public bool LoadImage(byte[] data) {
			if (data == null || data.Length < 24) return false;
			if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G') {
				Resize(BE(data, 16, 4), BE(data, 20, 4)); format = TextureFormat.ARGB32; return true;
			}
			if (data[0] != 0xFF || data[1] != 0xD8) return false;
			for (int i = 2; i + 9 < data.Length;) {
				if (data[i] != 0xFF) { i++; continue; }
				int m = data[i + 1];
				if (m == 0xFF || m == 0x01 || m >= 0xD0 && m <= 0xD8) { i += m == 0xFF ? 1 : 2; continue; }
				if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { Resize(BE(data, i + 7, 2), BE(data, i + 5, 2)); format = TextureFormat.RGB24; return true; }
				i += 2 + BE(data, i + 2, 2);
			}
			return false;
		}
	}

	public class TextAsset : Object {
		byte[] data;
		internal TextAsset(byte[] bytes) { data = bytes; }
		public byte[] bytes { get { return (byte[])data.Clone(); } }
		public string text { get { using (var r = new StreamReader(new MemoryStream(data), Encoding.UTF8, true)) return r.ReadToEnd(); } }
	}

	public class AudioClip : Object {
		public float length { get; private set; }
		// Length from the file: WAV header, Ogg Vorbis last granule position, MP3 first frame's bit rate.
		internal static AudioClip FromBytes(string name, byte[] b) {
			var clip = new AudioClip { name = name };
			try {
				if (b.Length > 44 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF") {
					int byteRate = BitConverter.ToInt32(b, 28);
					for (int i = 12; i + 8 <= b.Length; i += 8 + BitConverter.ToInt32(b, i + 4))
						if (Encoding.ASCII.GetString(b, i, 4) == "data") { clip.length = (float)BitConverter.ToInt32(b, i + 4) / byteRate; break; }
				} else if (b.Length > 64 && Encoding.ASCII.GetString(b, 0, 4) == "OggS") {
					int rate = BitConverter.ToInt32(b, 28 + 12), last = Encoding.ASCII.GetString(b).LastIndexOf("OggS", StringComparison.Ordinal);
					clip.length = (float)BitConverter.ToInt64(b, last + 6) / rate;
				} else {
					int i = b.Length > 10 && Encoding.ASCII.GetString(b, 0, 3) == "ID3" ? 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]) : 0;
					while (i + 4 < b.Length && !(b[i] == 0xFF && (b[i + 1] & 0xE0) == 0xE0)) i++;
					int[] rates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
					int kbps = (b[i + 1] & 0x18) == 0x18 ? rates[b[i + 2] >> 4] : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 }[b[i + 2] >> 4];
					if (kbps > 0) clip.length = (b.Length - i) * 8f / (kbps * 1000f);
				}
			} catch (Exception) { }
			return clip;
		}
	}

	// Keeps the play state in time: playing until the clip's length has passed (unless looping).
	public class AudioSource : Behaviour {
		public AudioClip clip;
		public float volume = 1f;
		public bool loop, mute;
		float pos, since;
		bool run;
		static float Now { get { return Time.realtimeSinceStartup; } }
		float Elapsed { get { return pos + (run ? Now - since : 0f); } }
		public float time {
			get { float t = Elapsed, l = clip != null ? clip.length : 0f; return l <= 0f ? t : loop ? t % l : Math.Min(t, l); }
			set { pos = value; since = Now; }
		}
		public bool isPlaying { get { return run && clip != null && (loop || Elapsed < clip.length); } }
		public void Play() { if (clip != null) { pos = 0f; since = Now; run = true; } }
		public void Stop() { run = false; pos = 0f; }
		public void Pause() { pos = Elapsed; run = false; }
	}

	/// <summary>
	/// Reports fixed device and graphics names whatever machine runs it, while Unity reads them
	/// from the device. Only operatingSystem and processorCount come from the host here.
	/// </summary>
	public static class SystemInfo {
		public static string deviceModel { get { return "StandIn Android"; } }
		public static string graphicsDeviceName { get { return "StandIn Renderer"; } }
		public static string graphicsDeviceVersion { get { return "OpenGL ES 2.0 StandIn"; } }
		public static string operatingSystem { get { return "Android OS (" + Environment.OSVersion + ")"; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
	}

	public static class Security {
		// Nothing to prefetch without a web player: reports success and contacts nothing.
		public static bool PrefetchSocketPolicy(string ip, int atPort, int timeout = 3000) { return true; }
	}
}
