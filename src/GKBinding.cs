/*
 * Static bridge to an Android Java plugin and a native library named gkbinding: it reads, writes
 * and checks files, loads images into GL textures and starts downloads. Paths under
 * Application.streamingAssetsPath become relative asset paths served by the plugin or the native
 * loader; other paths go to System.IO with each '|' replaced by '_'. The static constructor
 * initializes GKBindingManager and fetches the plugin instance before any call. Download and batch
 * texture results come back through GKBindingManager, which handles them on the main thread.
 */
using UnityEngine;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;

/// <summary>
/// Native and GameKit API
/// </summary>
public static class GKBinding {
	static AndroidJavaObject _plugin;
	static string streamingAssetsPath;
	static Dictionary<string,bool> androidJarFiles;

	// How SetStatusBarHidden animates, passed as its int.
	public static class Animation { public const int Slide = 1; }

	[DllImport("gkbinding")]
	static extern void AttachThread();

	[DllImport("gkbinding")]
	static extern void DetachThread();

	[DllImport("gkbinding")]
	static extern int LoadImage(int inAssets, string path, int mipmaps);

	[DllImport("gkbinding")]
	public static extern int LoadTextureIntoGL(int index, int textureId, int mipmaps);

	static GKBinding() {
		GKBindingManager.Init();
		// get  plugin
		using (var pluginClass = new AndroidJavaClass("com.gkbinding.GKBinding")) {
			_plugin = pluginClass.CallStatic<AndroidJavaObject>("instance");
		}

		streamingAssetsPath = Application.streamingAssetsPath;
		androidJarFiles = new Dictionary<string, bool>();
	}

	public static void Init() {
	}

	public static bool IsJailBroken() {
		return false;
	}

	public static void SetStatusBarHidden(bool hidden, int animated) {
		_plugin.Call("SetStatusBarHidden", hidden);
	}

	/// <summary>
	/// Gets unique device model string for use with platform dependent feature set.
	/// </summary>
	public static string GetDeviceModel() {
		return SystemInfo.deviceModel;
	}

	public static void SetWindowTitle(string title) {
	}

	public static string ReadFile(string path) {
		// IndexOf being 0 means the path starts with the streaming assets path; the remainder
		// without a leading '/' becomes the asset path, so "<assets>/fonts/a.txt" becomes
		// "fonts/a.txt".
		if (path.IndexOf(streamingAssetsPath) == 0) {
			var assetPath = path.Substring(streamingAssetsPath.Length).TrimStart('/');
			return _plugin.Call<string>("ReadFile", assetPath);
		}
		return File.ReadAllText(path.Replace('|', '_'));
	}

	public static byte[] ReadFileBytes(string path) {
		if (path.IndexOf(streamingAssetsPath) == 0) {
			var assetPath = path.Substring(streamingAssetsPath.Length).TrimStart('/');
			return _plugin.Call<byte[]>("ReadFileBytes", assetPath);
		}
		return File.ReadAllBytes(path.Replace('|', '_'));
	}

	public static void WriteFile(string path, string data) {
		File.WriteAllText(path.Replace('|', '_'), data);
	}

	public static void WriteFileBytes(string path, byte[] data) {
		File.WriteAllBytes(path.Replace('|', '_'), data);
	}

	public static bool FileExists(string path) {
		if (path.IndexOf(streamingAssetsPath) == 0) {
			var assetPath = path.Substring(streamingAssetsPath.Length).TrimStart('/');
			bool ret;
			// Asset existence is looked up once per path by listing its directory through the
			// plugin. Both true and false answers are cached in androidJarFiles.
			if (androidJarFiles == null || !androidJarFiles.TryGetValue(assetPath, out ret)) {
				AndroidJNI.AttachCurrentThread();
				// Pushing and popping a local frame frees the JNI local references created by the
				// GetFilesList call.
				AndroidJNI.PushLocalFrame(0);
				// attach to thread

				var files = _plugin.Call<string[]>("GetFilesList", Path.GetDirectoryName(assetPath));
				// dettach thread
				AndroidJNI.PopLocalFrame(IntPtr.Zero);
				ret = Array.Exists(files, f => {
					return f == Path.GetFileName(assetPath);
				});
				androidJarFiles[assetPath] = ret;
			}
			return ret;
		}

		return File.Exists(path.Replace('|', '_'));
	}

	public static bool DirectoryExists(string path) {
		if (path.IndexOf(streamingAssetsPath) == 0) {
			// Under streaming assets, a directory is checked with the same listing as a file.
			return FileExists(path);
		}

		return Directory.Exists(path.Replace('|', '_'));
	}

	public static void LoadTexture(string path, bool mipmaps, Action<Texture2D, int, int> onComplete) {
		int index;
		if (path.IndexOf(streamingAssetsPath) == 0) {
			var assetPath = path.Substring(streamingAssetsPath.Length).TrimStart('/');
			// The first argument is 1 for an asset path and 0 for a file system path; the native
			// side returns a negative index on failure.
			index = LoadImage(1, assetPath, mipmaps ? 1 : 0);
		} else {
			index = LoadImage(0, path, mipmaps ? 1 : 0);
		}

		// A 1×1 placeholder is created only to get a native GL texture id, into which the decoded
		// image is uploaded.
		Texture2D texture = new Texture2D(1, 1, TextureFormat.Alpha8, mipmaps);

		int textureWidth;
		int textureHeight;
		if (index >= 0) {
			var v = LoadTextureIntoGL(index, texture.GetNativeTextureID(), mipmaps ? 1 : 0);
			// The size comes back packed: width in the high 16 bits and height in the low 15 bits.
			// For example, (512 << 16) | 256 gives 512×256.
			textureWidth = (v >> 16);
			textureHeight = (v & 0x7FFF);
		} else {
			// On failure, onComplete is still called, with the placeholder and a 0×0 size.
			textureWidth = 0;
			textureHeight = 0;
		}

		onComplete(texture, textureWidth, textureHeight);
		
	}

	public static void LoadTextures(GKResources.Resource[] resources, Action onComplete) {
		// Images are decoded on a pool thread between AttachThread and DetachThread. Each result
		// is queued as object[]{resource, index} so that GKBindingManager.Update uploads it on the
		// main thread.
		ThreadPool.QueueUserWorkItem(s => {
			AttachThread();

			foreach (var resource in resources) {
				int index;
				if (resource.path.IndexOf(streamingAssetsPath) == 0) {
					var assetPath = resource.path.Substring(streamingAssetsPath.Length).TrimStart('/');
					index = LoadImage(1, assetPath, resource.mipmaps ? 1 : 0);
				} else {
					index = LoadImage(0, resource.path, resource.mipmaps ? 1 : 0);
				}
				GKBindingManager.instance.queue.Enqueue(new object[] { resource, index } );
			}

			// Queued behind the images, so it runs on the main thread once they are uploaded.
			GKBindingManager.instance.queue.Enqueue(onComplete);

			DetachThread();
		});
	}

	public static void DownloadBytes(bool gzipped, string url, Action<byte[]> onComplete, Action<string> onError) {
		GKBindingManager.instance.StartCoroutine(
			GKBindingManager.instance.DownloadBytes(url, (data) => {
				// Gzipped data that does not inflate is an error, not data.
				if (gzipped) data = UnGzip(data);
				// With no onError, null data goes to onComplete.
				if (data == null && onError != null)
					onError("Data could not be inflated");
				else if (onComplete != null)
					onComplete.Invoke(data);
			}, onError)
		);
	}

	public static void Download(bool cached, string url, string path, string tmpPath, Action<string> onComplete, Action<string> onError, Action<int,int,int> onProgress) {
		// Keys are decimal strings that wrap after 999999. The Downloader is registered before the
		// plugin call so that progress, complete and error messages can find it.
		var k = GKBindingManager.downloadersKey.ToString();
		GKBindingManager.downloadersKey = (GKBindingManager.downloadersKey + 1) % 1000000;

		GKBindingManager.downloaders[k] = new GKBindingManager.Downloader(){ path = path, onComplete = onComplete, onError = onError, onProgress = onProgress};
		AndroidJNI.AttachCurrentThread();
		AndroidJNI.PushLocalFrame(0);
		// attach to thread

		_plugin.Call("Download", k, url, path);
		// dettach thread
		AndroidJNI.PopLocalFrame(IntPtr.Zero);
	}

	/// <summary>
	/// Decodes headerless deflate data; any exception, including malformed input, returns null.
	/// </summary>
	public static byte[] UnGzip(byte[] data) {
		try {
			// The read buffer is five times the input, capped at 64 KiB; 1000 bytes give 5000 and
			// 20000 bytes give 65536.
			var buffer = new byte[Mathf.Min(data.Length*5, 65536) ];
			var msUnzipped = new MemoryStream(buffer.Length);

			var zipper =
				new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(new MemoryStream(data), new ICSharpCode.SharpZipLib.Zip.Compression.Inflater(true));

			while (true) {
				int read = zipper.Read(buffer, 0, buffer.Length);
				if (read == 0)
					break;

				msUnzipped.Write(buffer, 0, read);
			}

			var ret = msUnzipped.ToArray();

			zipper.Close();
			msUnzipped.Close();

			return ret;
		}
		catch (Exception) {
			return null;		
		}
	}

	public static byte[] Gzip(byte[] data) {
		// Deflate is called until the stream is finished, so data that does not shrink comes back
		// whole, only longer.
		var buffer = new byte[data.Length + 64];
		var ms = new MemoryStream(buffer.Length);


		// Level 1 is the fastest compression, and true omits the zlib header, matching the
		// Inflater(true) in UnGzip.
		var  defl =
			new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(1, true);
		defl.SetInput(data);
		defl.Finish();

		while (!defl.IsFinished) ms.Write(buffer, 0, defl.Deflate(buffer));

		return ms.ToArray();
	}
}
