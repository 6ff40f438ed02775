/*
 * Loads images, audio, text, binary data and zip archives from Unity's Resources folder, local
 * files or the web, and shares one Resource per key among any number of Loaders. A Loader gathers
 * options and callbacks. Its Start finds or creates the Resource in the static dictionary and
 * calls Resource.Load. That call either finishes at once, reads the file directly, or queues the
 * resource on a GKResources component that is created on first use. LateUpdate drains those queues
 * under caps on running web, image and audio loads, and disables itself when all three are empty.
 * Web downloads with an id are cached under temporaryCachePath/gkres, and zips are extracted on a
 * GKThread. Completed sends the result to every attached loader, and unloading the last loader
 * frees the asset and drops the key.
 */
using UnityEngine;
using System.IO;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

public class GKResources : MonoBehaviour {
	/// <summary>
	/// These cap loads that have started but not finished; images count batches, because each
	/// GKBinding.LoadTextures call takes the whole image queue.
	/// </summary>
	private const int MAX_WEB_LOADERS = 8;
	private const int MAX_IMAGE_LOADERS = 2;
	private const int MAX_AUDIO_LOADERS = 2;
	/// <summary>
	/// Created by the first Resource.Load that gets past its early returns; the queues below live
	/// on this component.
	/// </summary>
	private static GKResources instance;
	/// <summary>
	/// Keyed by type plus id or path; resources from DontKeepInMemory loaders are never added here.
	/// </summary>
	private static Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
	/// <summary>
	/// Set to temporaryCachePath/gkres by whichever of GetCachedPath, ClearCache or Resource.Load
	/// runs first.
	/// </summary>
	private static string cachePath;
	private static int processorCount;
	/// <summary>
	/// Resources waiting for a free slot; LateUpdate takes them from the front, so they start in
	/// queue order.
	/// </summary>
	private List<Resource> newAudioLoaders = new List<Resource>(32);
	private List<Resource> newWebLoaders = new List<Resource>(32);
	private List<Resource> newImageLoaders = new List<Resource>(32);
	/// <summary>
	/// Slots in use; each started resource holds a decrement delegate that gives its slot back when
	/// it completes or is cancelled.
	/// </summary>
	private int webLoadersCount;
	private int imageLoadersCount;
	private int audioLoadersCount;
	public static Dictionary<string, Material> atlasMaterials = new Dictionary<string, Material>();
	
	void Awake() {
		// When the network comes back, each resource in the dictionary may retry a failed
		// download; resources not stored there are not reached.
		GKBindingManager.onReachabilityChangedNotification += delegate(NetworkReachability reachable) {
			if (reachable != NetworkReachability.NotReachable) {
				foreach (var resource in resources.Values) {
					resource.ReachabilityChanged();
				}
			}
		};
	}
	
	void LateUpdate() {
		bool waiting = false;
		if (newWebLoaders.Count > 0) {
			if (webLoadersCount < MAX_WEB_LOADERS) {
				// With 6 web loads running and 5 queued, count is min(8 - 6, 5) = 2, and the other
				// 3 wait for a later frame.
				var count = Mathf.Min(MAX_WEB_LOADERS - webLoadersCount, newWebLoaders.Count);
				for (int i = 0; i < count; i++) {
					// The decrement is set before StartWeb, because StartWeb calls it at once when
					// the path turns out not to be http.
					newWebLoaders[i].decrement = delegate{ webLoadersCount--; };
					newWebLoaders[i].StartWeb();
				}
				// The count is added after the loop, so a slot already given back during StartWeb
				// still nets out right.
				webLoadersCount += count;
				newWebLoaders.RemoveRange(0, count);
			}
			// This stays true even when no slot was free, so the component remains enabled and
			// tries again next frame.
			waiting = true;
		}
		if (newImageLoaders.Count > 0) {
			if (imageLoadersCount < MAX_IMAGE_LOADERS) {
				// A single slot covers the whole queued batch, not one image.
				imageLoadersCount++;
				GKBinding.LoadTextures(newImageLoaders.ToArray(), delegate{ 
					imageLoadersCount--;
				});
				newImageLoaders.Clear();
			}
			waiting = true;
		}
		if (newAudioLoaders.Count > 0) {
			if (audioLoadersCount < MAX_AUDIO_LOADERS) {
				var count = Mathf.Min(MAX_AUDIO_LOADERS - audioLoadersCount, newAudioLoaders.Count);
				for (int i = 0; i < count; i++) {
					// An audio file that was first downloaded still holds its web slot; it is given back here.
					if (newAudioLoaders[i].decrement != null) newAudioLoaders[i].decrement();
					newAudioLoaders[i].decrement = delegate{ audioLoadersCount--; };
					newAudioLoaders[i].StartAudio();
				}
				audioLoadersCount += count;
				newAudioLoaders.RemoveRange(0, count);
			}
			waiting = true;
		}
		
		// With all three queues empty, LateUpdate stops running until Resource.Load queues
		// something and enables it again.
		if (!waiting) {
			enabled = false;
		}
	}
	
	/// <summary>
	/// These overloads only build a Loader; nothing loads until Start is called on it.
	/// </summary>
	public static Loader Load(string path, Type type) {
		return new Loader(null, path, null, type);
	}
	
	public static Loader Load(string id, string path, Type type) {
		return new Loader(id, path, null, type);
	}

	/// <summary>
	/// With no path, urlCallback is asked for the URL only when no cached copy is used.
	/// </summary>
	public static Loader Load(string id, Func<string> urlCallback, Type type) {
		return new Loader(id, null, urlCallback, type);
	}

	public static Loader Load(string id, string path, Func<string> urlCallback, Type type) {
		return new Loader(id, path, urlCallback, type);
	}
	
	/// <summary>
	/// Matching loaders are collected first and unloaded afterwards, because Unload changes
	/// resource.loaders and can remove entries from the dictionary during enumeration. A null tag
	/// matches every loader of the target, and the target is compared by reference.
	/// </summary>
	public static void Unload(object target, string tag = null) {
		List<Loader> loaders = new List<Loader>(4);

		foreach (var resource in resources.Values) {
			resource.loaders.ForEach(delegate(Loader loader) {
				if (target == loader.target && (tag == null || (loader.tags != null && Array.IndexOf(loader.tags, tag) >= 0))) {
					loaders.Add(loader);
				}
			});
		}

		loaders.ForEach(delegate(Loader obj) { obj.Unload (); });
	}

	/// <summary>
	/// Unloads every loader that carries this tag, whatever its target.
	/// </summary>
	public static void Unload(string tag) {
		List<Loader> loaders = new List<Loader>(4);
		
		foreach (var resource in resources.Values) {
			resource.loaders.ForEach(delegate(Loader loader) {
				if (loader.tags != null && Array.IndexOf(loader.tags, tag) >= 0) {
					loaders.Add(loader);
				}
			});
		}
		
		loaders.ForEach(delegate(Loader obj) { obj.Unload (); });
	}
	
	/// <summary>
	/// Returns the cache file for id, or null when no such file exists yet.
	/// </summary>
	public static string GetCachedPath(string id) {
		if (cachePath == null) {
			cachePath = Path.Combine(Application.temporaryCachePath, "gkres");
		}
		
		var path = Path.Combine(cachePath, id);
		return File.Exists(path) ? path : null;
	}
	
	public static void RemoveFromCache(string id) {
		var path = GetCachedPath(id);
		if (path != null) {
			File.Delete(path);
		}
	}
	
	/// <summary>
	/// Deletes the whole cache folder with its contents and recreates it empty.
	/// </summary>
	public static void ClearCache() {
		if (cachePath == null) {
			cachePath = Path.Combine(Application.temporaryCachePath, "gkres");
		}
		
		if (Directory.Exists(cachePath)) {
			Directory.Delete(cachePath, true);
		}
		
		Directory.CreateDirectory(cachePath);
	}
	
	public static string EscapePath(string path) {
		string hex = "0123456789abcdef";
		// The path is escaped byte by byte in UTF-8. Each escaped byte grows to three ('%' plus two
		// hex digits), so three times the byte count always fits. A space (32) becomes "%20".
		byte[] bytes = Encoding.UTF8.GetBytes(path);
		char[] res = new char[bytes.Length * 3];
		int resPtr = 0;
		foreach (byte c in bytes) {
			// Escape non printable characters, anything above the tilde (~) and some specific characters
			if (c <= 32 || c > 126 || "&;=?\"'%+#|".IndexOf((char)c) >= 0) {
				res[resPtr++] = '%';
				// Lowercase hex, high nibble first: 'é' is UTF-8 bytes 0xC3 0xA9 and becomes
				// "%c3%a9".
				res[resPtr++] = hex[(c >> 4)];
				res[resPtr++] = hex[(c & 15)];
			} else {
				res[resPtr++] = (char)c;
			}
		}
		return new string(res, 0, resPtr);
	}
	
	/// <summary>
	/// Expects a path starting with "Assets/Resources/" (17 characters) and returns the part
	/// Resources.Load wants. For "Assets/Resources/ui/icon.png" (length 28) the dot is at 24, which
	/// is at least 28 - 6, so the result is "ui/icon". A dot further from the end is kept.
	/// </summary>
	public static string GetResourcePath(string p) {
		int dot = p.LastIndexOf('.');
		if (dot >= p.Length - 6)
			return p.Substring(17, dot - 17);
		else
			return p.Substring(17);
	}
	
	/// <summary>
	/// One per key, shared by every loader asking for the same thing; it holds the loaded data and
	/// the loading state.
	/// </summary>
	public class Resource {
		public string key;
		public string id;
		public string path;
		public Type type;
		public bool mipmaps;
		public bool forceDownload;
		public Func<string> urlCallback;
		/// <summary>
		/// Gives back the queue slot this resource holds; whoever calls it clears or replaces it,
		/// so the slot is returned once.
		/// </summary>
		public Action decrement;
		/// <summary>
		/// Completed also sets this when error is set, so a failed load counts as loaded.
		/// </summary>
		public bool isLoaded;
		public bool isLoading;
		/// <summary>
		/// A set cancel makes the next Completed skip all callbacks; unloadOnCancel also sends that
		/// call to Unload.
		/// </summary>
		public bool cancel;
		public bool unloadOnCancel;
		public bool isResource;
		public bool restartOnReachable;
		public int textureId;
		private int bytesRecieved;
		public List<Loader> loaders = new List<Loader>(2);
		// Image
		public Texture2D texture;
		public int textureWidth;
		public int textureHeight;
		// Audio
		public AudioClip audioClip;
		// Text
		public string textData;
		// Error
		public string error;
		// Binary
		public byte[] binaryData;
		
		/// <summary>
		/// Attaches the loader and starts loading if nothing has started yet. A loader joining a
		/// resource that is already loaded gets its callbacks at once and nothing more happens.
		/// </summary>
		public void Load(Loader loader) {
			cancel = false;
			unloadOnCancel = false;
			
			if (loader != null) {
				// The Contains check keeps a loader from being added twice when Start is called
				// again on it.
				if (loaders.Count == 0 || !loaders.Contains(loader)) {
					loaders.Add(loader);
					
					// Above add to loaders, needs to handle unload in case of both load and unload called in the same frame
					if (isLoaded) {
						Completed(loader);
						return;
					}
				}
			}
			
			// A later loader for a resource that is still loading just waits; Completed calls it
			// together with the others.
			if (isLoading || isLoaded) {
				return;
			}
			
			// The component is added to GameKit disabled, and the cache folder is created here
			// except on Android and iOS.
			if (instance == null) {
				cachePath = Path.Combine(Application.temporaryCachePath, "gkres");
				
				if (Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer && !Directory.Exists(cachePath)) {
					Directory.CreateDirectory(cachePath);
				}
				
				instance = GameKit.AddComponent<GKResources>();
				instance.enabled = false;
				processorCount = SystemInfo.processorCount;
			}

			// A null path, whose URL comes from urlCallback, or a path starting with "http" means
			// a web load.
			if (path == null || path.IndexOf("http") == 0) {
				if (id != null) {
					var cachedPath = Path.Combine(cachePath, id);
					// A cached copy wins over the network unless forceDownload is set;
					// onCachedFound runs in both cases.
					if (File.Exists(cachedPath)) {
						if (loader != null && loader.onCachedFound != null) {
							loader.onCachedFound(cachedPath);
						}
						
						if (!forceDownload) {
							// Load from local memory instead
							path = cachedPath;
							Load();
							return;
						}
					} else if (loader != null && loader.onCachedNotFound != null) {
						loader.onCachedNotFound();
					}
				}
				
				if (path == null) {
					// The URL is asked for only once; dropping the callback makes a restart reuse
					// this path.
					path = urlCallback();
					urlCallback = null;
				}
				
				isLoading = true;
				// Queued for LateUpdate, which calls StartWeb once a web slot is free.
				instance.newWebLoaders.Add(this);
				instance.enabled = true;
				return;
			}
			
			Load();
		}
		
		/// <summary>
		/// Loads from a local path: Resources paths load synchronously, text and binary files are
		/// read directly, and images and audio are queued.
		/// </summary>
		private void Load() {
			// The first-character test skips the IndexOf for most paths.
			if (path[0] == 'A' && path.IndexOf("Assets/Resources/") == 0) {
				isResource = true;
				
				// This local hides the field and holds the Resources-relative name without
				// extension.
				var path = GetResourcePath(this.path);
				
				if (type == Type.Audio) {
					audioClip = Resources.Load(path, typeof(AudioClip)) as AudioClip;
				} else if (type == Type.Image) {
					texture = Resources.Load(path, typeof(Texture2D)) as Texture2D;
					textureWidth = texture.width;
					textureHeight = texture.height;
				} else if (type == Type.Binary) {
					binaryData = (Resources.Load(path, typeof(TextAsset)) as TextAsset).bytes;
				} else if (type == Type.Text) {
					textData = (Resources.Load(path, typeof(TextAsset)) as TextAsset).text;
				}
				
				Completed();
				return;
			}
			
			// A missing file completes with an error, which goes to every loader's onError.
			if (!GKBinding.FileExists(path)) {
				error = "File not found!";
				Completed();
				
			} else if (type == Type.Image) {
				// Images are decoded in batches started by LateUpdate, not here.
				isLoading = true;
				instance.newImageLoaders.Add(this);
				instance.enabled = true;
				
			} else if (type == Type.Binary) {
				binaryData = GKBinding.ReadFileBytes(path);
				Completed();
				
			} else if (type == Type.Text) {
				textData = GKBinding.ReadFile(path);
				Completed();
				
			} else if (type == Type.Audio) {
				isLoading = true;
				instance.newAudioLoaders.Add(this);
				instance.enabled = true;
			}
		}
		
		/// <summary>
		/// Detaches one loader and calls its onUnload. The loader is removed before Unload(), so
		/// the loop there does not call it again, and the resource is unloaded only when no loaders
		/// remain.
		/// </summary>
		public void Unload(Loader loader) {
			if (loader.onUnload != null) {
				loader.onUnload();
			}
			loaders.Remove(loader);
			
			if (loaders.Count == 0) {
				Unload();
			}
		}
		
		/// <summary>
		/// Does nothing unless the resource is loaded or loading.
		/// </summary>
		public void Unload() {
			if (!isLoaded && !isLoading) {
				return;
			}
			
			Cancel();
			// Set after Cancel, so a download still running later hits the cancel branch of
			// Completed and delivers nothing.
			unloadOnCancel = true;
			
			loaders.ForEach(delegate(Loader s) {
				if (s.onUnload != null) {
					s.onUnload();
				}
			});
			
			if (texture != null) {
				// Assets from Resources.Load are released with UnloadAsset; textures and clips
				// made at runtime are destroyed.
				if (isResource) {
					Resources.UnloadAsset(texture);
				} else {
					Destroy(texture);
				}
				texture = null;
			}
			
			if (audioClip != null) {
				if (isResource) {
					Resources.UnloadAsset(audioClip);
				} else {
					Destroy(audioClip);
				}
				audioClip = null;
			}
			
			error = null;
			textData = null;
			binaryData = null;
			isLoaded = false;
			isLoading = false;
			
			// Removing the key makes the next Start for it build a fresh Resource.
			resources.Remove(key);
			loaders.Clear();
		}
		
		/// <summary>
		/// Gives back the slot and takes the resource out of any queue it waits in; the loaded data
		/// and the loaders stay.
		/// </summary>
		public void Cancel() {
			if (!isLoaded && !isLoading) {
				return;
			}
			
			if (decrement != null) {
				decrement();
				decrement = null;
			}
			
			if (!isLoaded) {
				// Removed from the web queue whatever the type, since every web load waits there
				// first.
				instance.newWebLoaders.Remove(this);
				
				if (type == Type.Audio) {
					instance.newAudioLoaders.Remove(this);
				}
				if (type == Type.Image) {
					instance.newImageLoaders.Remove(this);
				}
			}
			
			cancel = true;
		}
		
		public void ReachabilityChanged() {
			// Only failed web loads that were not cancelled are retried, and with no new loader. A
			// failure counts as loaded, so the error and that flag are cleared first.
			if (restartOnReachable && error != null && !isLoading && !cancel && (path == null || path.StartsWith("http"))) {
				error = null;
				isLoaded = false;
				Load(null);
			}
		}

		/// <summary>
		/// Runs when a load ends, whether it succeeded or failed: it frees the slot, then calls
		/// every loader's callback for this type.
		/// </summary>
		public void Completed() {
			if (decrement != null) {
				decrement();
				decrement = null;
			}
			
			// A cancelled load leaves its flags as they are and calls no loader.
			if (cancel) {
				if (unloadOnCancel) {
					Unload();
				}
				return;
			}
			
			isLoading = false;
			isLoaded = true;
			
			// An error goes only to onError; onComplete is skipped as well below.
			if (error != null) {
				loaders.ForEach(delegate(Loader s) { 
					if (s.onError != null) {
						s.onError(error);
					}
				});
			} else if (type == Type.Zip) {
				loaders.ForEach(delegate(Loader s) { 
					if (s.onCompleteText != null) {
						// For zips the text callback receives the folder the archive was extracted
						// into, which ZipDownloaded set as path, not file contents.
						s.onCompleteText(this.path);
					}
				});
			} else if (type == Type.Audio) {
				loaders.ForEach(delegate(Loader s) { 
					if (s.onCompleteAudio != null) {
						s.onCompleteAudio(audioClip);
					}
				});
			} else if (type == Type.Image) {
				loaders.ForEach(delegate(Loader s) { 
					if (s.onCompleteImage != null) {
						s.onCompleteImage(texture, textureWidth, textureHeight);
					}
				});
			} else if (type == Type.Text) {
				loaders.ForEach(delegate(Loader s) {
					if (s.onCompleteText != null) {
						s.onCompleteText(textData);
					}
				});

				// The JSON is decoded once, and only if some loader asked for it; all those
				// loaders get the same Hashtable.
				Hashtable json = null;
				loaders.ForEach(delegate(Loader s) {
					if (s.onJsonDownloaded != null) {
						if (json == null) {
							json = GKJSON.JsonDecode(textData);
						}
						s.onJsonDownloaded(json);
					}
				});
			} else if (type == Type.Binary) {
				loaders.ForEach(delegate(Loader s) { 
					if (s.onCompleteBinary != null) {
						s.onCompleteBinary(binaryData);
					}
				});
			}
			
			if (error == null) {
				loaders.ForEach(delegate(Loader s) {
					if (s.onComplete != null) {
						s.onComplete();
					}
				});
			}
		}
		
		/// <summary>
		/// Replays the stored result to a single loader that joined after the load finished.
		/// </summary>
		private void Completed(Loader loader) {
			if (error != null) {
				if (loader.onError != null) loader.onError(error);
			} else if (type == Type.Zip && loader.onCompleteText != null) {
				loader.onCompleteText(path);
			} else if (type == Type.Audio && loader.onCompleteAudio != null) {
				loader.onCompleteAudio(audioClip);
			} else if (type == Type.Image && loader.onCompleteImage != null) {
				loader.onCompleteImage(texture, textureWidth, textureHeight);
			} else if (type == Type.Text && loader.onCompleteText != null) {
				loader.onCompleteText(textData);
			} else if (type == Type.Binary && loader.onCompleteBinary != null) {
				loader.onCompleteBinary(binaryData);
			}
			
			if (error == null && loader.onComplete != null) {
				loader.onComplete();
			}
		}
		
		/// <summary>
		/// LateUpdate calls this once a web slot is given. If urlCallback returned a path that is
		/// not http, the slot is returned at once and the file is loaded locally.
		/// </summary>
		public void StartWeb() {
			if (path[0] != 'h' && !path.StartsWith("http")) {
				if (decrement != null) {
					decrement();
					decrement = null;
				}
				Load();
				return;
			}
			
			bytesRecieved = 0;
			
			if (id != null) {
				// Text or binary ids ending in ".gz" are fetched as bytes, written to the cache,
				// and kept in memory, with text decoded as UTF-8.
				if ((type == Type.Text || type == Type.Binary) && id.Length > 3 && id[id.Length - 3] == '.' && id[id.Length - 2] == 'g' && id[id.Length - 1] == 'z') {
					GKBinding.DownloadBytes(true, path, delegate(byte[] data) {
						var cachedPath = Path.Combine(cachePath, id);
						// The cache file is written before Completed, so later loads with this id
						// find it.
						GKBinding.WriteFileBytes(cachedPath, data);
						binaryData = data;
						if (type == Type.Text) {
							textData = Encoding.UTF8.GetString(binaryData);
						}
						Completed();
					}, delegate(string err) {
						error = err;
						Completed();
					});
				} else {
					// Other ids download into the cache; zips get ".zip" appended so the extracted
					// folder can use the plain id, and a "-tmp" path is passed as well.
					var tempPath = Path.Combine(cachePath, id) + (type == Type.Zip ? ".zip" : string.Empty);
					GKBinding.Download(false, path, tempPath, tempPath + "-tmp", delegate(string newPath) {
						if (type == Type.Zip) {
							ZipDownloaded(this, Path.Combine(cachePath, id), newPath);
						} else {
							path = newPath;
							// The downloaded file goes through the local-file branch and keeps
							// decrement, so a queued image or audio load still holds this web slot
							// until it is given back later.
							Load();
						}
					}, delegate(string err) {
						error = err;
						Completed();
					}, delegate(int progress, int recvd, int total) {
						bytesRecieved += recvd;
						// recvd is summed, so with a total of 1000 and chunks of 250 and 500 the
						// progress is 0.75; with a total of 0 the percent is used, so 50 gives
						// 0.5.
						float p = total != 0 ? (float)bytesRecieved / (float)total : progress / 100f;
						loaders.ForEach(delegate(Loader s) { 
							if (s.onUpdate != null) {
								s.onUpdate(p);
							}
						});
					});
				}
			} else {
				// Without an id nothing is cached: audio loads straight from the URL, and text and
				// binary download into memory.
				if (type == Type.Image) {
				} else if (type == Type.Audio) {
					StartAudio();
				} else {
					GKBinding.DownloadBytes(false, path, delegate(byte[] data) {
						binaryData = data;
						if (type == Type.Text) {
							textData = Encoding.UTF8.GetString(binaryData);
						}
						Completed();
					}, delegate(string err) {
						error = err;
						Completed();
					});
				}
			}
		}
		
		/// <summary>
		/// Loads the clip in a coroutine on GKBindingManager; success and failure both end in
		/// Completed, which frees the slot.
		/// </summary>
		public void StartAudio() {
			GKBindingManager.instance.StartCoroutine(GKBindingManager.instance.LoadAudio(path, delegate(AudioClip ac) {
				audioClip = ac;
				Completed();
			}, delegate(string err) {
				error = err;
				Completed();
			}));
		}
	}
	
	/// <summary>
	/// Extracts the archive on a GKThread into a fresh folder at path and deletes the archive.
	/// Then, from OnComplete, it points the resource at that folder and completes it.
	/// </summary>
	static void ZipDownloaded(Resource resource, string path, string zippath) {
		GKThread.Run(delegate() {
			// Any earlier extraction is removed first so that stale files do not remain.
			if (Directory.Exists(path)) {
				Directory.Delete(path, true);
			}
			
			string targetDir = path;
			if (targetDir != String.Empty) {
				Directory.CreateDirectory(targetDir);
			}
			
			// This is the absolute folder path with one trailing separator. The separator keeps a
			// sibling such as "gkres/ab" from passing the prefix test for "gkres/a".
			string fullTargetDir = Path.GetFullPath(targetDir != String.Empty ? targetDir : ".").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			
			FileStream fileStreamIn = new FileStream(zippath, FileMode.Open);
			ZipInputStream zipInStream = new ZipInputStream(fileStreamIn);
			
			ZipEntry entry;
			while ((entry = zipInStream.GetNextEntry()) != null) {
				// Directory entries have an empty file name and are skipped; their folders are
				// created when a file inside needs them.
				if (Path.GetFileName(entry.Name) == String.Empty) {
					continue;
				}
				
				string newFile = (targetDir + "/" + entry.Name).Replace("/ ", "/");
				
				// Only extract entries that stay inside the target directory.
				if (!Path.GetFullPath(newFile).StartsWith(fullTargetDir, StringComparison.Ordinal)) {
					continue;
				}
				
				// Make sure entry directory exist.
				string dir = Path.GetDirectoryName(newFile);
				if (!Directory.Exists(dir)) {
					Directory.CreateDirectory(dir);
				}
				
				// Write the file
				FileStream streamWriter = File.Create(newFile);
				// Copies in 64 KB chunks (2048 * 32) until Read returns 0 at the end of the
				// current entry.
				int size = 2048 * 32;
				byte[] data = new byte[size];
				while (true) {
					size = zipInStream.Read(data, 0, data.Length);
					if (size > 0) {
						streamWriter.Write(data, 0, size);
					} else {
						break;
					}
				}
				streamWriter.Close();
			}
			
			zipInStream.Close();
			fileStreamIn.Close();
			File.Delete(zippath);
		}).OnComplete(delegate() {
			resource.path = path;
			resource.Completed();
		}).Start();
	}
	
	/// <summary>
	/// A per-caller request: builder members set options and callbacks, and Start binds the loader
	/// to a shared Resource.
	/// </summary>
	public class Loader {
		public string[] tags;
		public object target;
		private Resource resource;
		private string key;
		private string id;
		private string path;
		private Type type;
		private Func<string> urlCallback;
		public bool forceDownload;
		public bool restartOnReachable;
		public bool mipmaps;
		public bool dontKeepInMemory;
		public int frame;
		public Action<string> onCachedFound;
		public Action onCachedNotFound;
		public Action<float> onUpdate;
		public Action<string> onError;
		public Action onComplete;
		public Action onUnload;
		public Func<Hashtable, bool> onJsonDownloaded;
		public Action<string> onCompleteText;
		public Action<byte[]> onCompleteBinary;
		public Action<Texture2D, int, int> onCompleteImage;
		public Action<AudioClip> onCompleteAudio;
		
		public Loader(string id, string path, Func<string> urlCallback, Type type) {
			// Load("logo", url, Type.Image) gets the key "Image-logo"; without an id the path
			// takes its place.
			key = type + "-" + (id ?? path);
			this.id = id;
			this.path = path;
			this.urlCallback = urlCallback;
			this.type = type;
		}
		
		public Loader Start() {
			Resource res;
			
			// A DontKeepInMemory loader uses its own unstored Resource. Otherwise an existing
			// resource for the key is shared, and this loader's forceDownload and
			// restartOnReachable are not applied to it.
			if (dontKeepInMemory || !resources.TryGetValue(key, out res)) {
				// A repeated Start reuses the Resource this loader already made.
				if (resource == null) {
					resource = new Resource() {
						id = id,
						key = key,
						path = path,
						urlCallback = urlCallback,
						type = type,
					};
					resource.forceDownload = forceDownload;
					resource.restartOnReachable = restartOnReachable;
				}
				if (!dontKeepInMemory) {
					resources[key] = resource;
				}
			} else if (res != resource) {
				resource = res;
			}

			// Written on every Start, so the last loader started decides mipmaps for a shared
			// resource.
			resource.mipmaps = mipmaps;
			resource.Load(this);
			return this;
		}
		
		/// <summary>
		/// Nothing happens if Start was never called.
		/// </summary>
		public void Unload() {
			if (resource != null) {
				resource.Unload(this);
			}
		}
		
		public bool isLoaded {
			get {
				return resource != null && resource.isLoaded;
			}
		}
		
		public bool isLoading {
			get {
				return resource != null && resource.isLoading;
			}
		}
		
		/// <summary>
		/// These getters set a flag and return the loader so they chain without parentheses, as in
		/// Load(...).DontKeepInMemory.Start().
		/// </summary>
		public Loader DontKeepInMemory {
			get {
				dontKeepInMemory = true;
				return this;
			}
		}
		
		public Loader ForceDownload(bool force) {
			forceDownload = force;
			return this;
		}
		
		public Loader RestartOnReachable {
			get {
				restartOnReachable = true;
				return this;
			}
		}
		
		public Loader WithMipMaps {
			get {
				mipmaps = true;
				return this;
			}
		}
		
		public Loader Target(object target) {
			this.target = target;
			return this;
		}
		
		public Loader Tags(params string[] tags) {
			this.tags = tags;
			return this;
		}

		public Loader OnCachedFound(Action<string> callback) {
			this.onCachedFound = callback;
			return this;
		}
		
		public Loader OnCachedNotFound(Action callback) {
			this.onCachedNotFound = callback;
			return this;
		}
		
		public Loader OnUpdate(Action<float> callback) {
			this.onUpdate = callback;
			return this;
		}
		
		public Loader OnJson(Func<Hashtable, bool> callback) {
			this.onJsonDownloaded = callback;
			return this;
		}
		
		public Loader OnComplete(Action callback) {
			this.onComplete = callback;
			return this;
		}
		
		/// <summary>
		/// For Text this gets the file contents, and for Zip the extraction folder.
		/// </summary>
		public Loader OnComplete(Action<string> callback) {
			this.onCompleteText = callback;
			return this;
		}
		
		public Loader OnComplete(Action<byte[]> callback) {
			this.onCompleteBinary = callback;
			return this;
		}

		public Loader OnComplete(Action<AudioClip> callback) {
			this.onCompleteAudio = callback;
			return this;
		}
		
		public Loader OnComplete(Action<Texture2D, int, int> callback) {
			this.onCompleteImage = callback;
			return this;
		}
		
		/// <summary>
		/// Sets the same field as the image OnComplete overload, so whichever is called last wins.
		/// </summary>
		public Loader OnImageLoaded(Action<Texture2D, int, int> callback) {
			this.onCompleteImage = callback;
			return this;
		}

		public Loader OnAudioLoaded(Action<AudioClip> callback) {
			this.onCompleteAudio = callback;
			return this;
		}
		
		public Loader OnError(Action<string> callback) {
			this.onError = callback;
			return this;
		}
		
		public Loader OnUnload(Action callback) {
			this.onUnload = callback;
			return this;
		}
	}
	
	/// <summary>
	/// A key matches when its first '-' begins "-groupName-": "atlas-menu-0" matches group "menu",
	/// but "a-b-menu-0" does not. The material stays in the dictionary without its texture, so
	/// LoadAtlasGroup can restore it.
	/// </summary>
	public static void UnloadAtlasGroup(string groupName) {
		var groupTag = '-' + groupName + '-';
		foreach (var kv in atlasMaterials) {
			var dash = kv.Key.IndexOf('-');
			if (kv.Value == null || dash < 0 || dash != kv.Key.IndexOf(groupTag)) {
				continue;
			}
			Debug.Log("Unloading: " + kv.Key);
			Resources.UnloadAsset(kv.Value.mainTexture);
			kv.Value.mainTexture = null;
		}
	}

	public static void LoadAtlasGroup(string groupName) {
		var groupTag = '-' + groupName + '-';
		foreach (var kv in atlasMaterials) {
			var dash = kv.Key.IndexOf('-');
			if (kv.Value == null || dash < 0 || dash != kv.Key.IndexOf(groupTag)) {
				continue;
			}
			Debug.Log("Loading: " + kv.Key);
			// The key doubles as the Resources path of the atlas texture.
			kv.Value.mainTexture = Resources.Load(kv.Key, typeof(Texture2D)) as Texture2D;
		}
	}

	/// <summary>
	/// Matches keys that start with prefix and releases their textures like UnloadAtlasGroup.
	/// </summary>
	public static void UnloadAtlasPrefix(string prefix) {
		foreach (var kv in atlasMaterials) {
			if (kv.Key.IndexOf(prefix) != 0) {
				continue;
			}
			Debug.Log("Unloading: " + kv.Key);
			Resources.UnloadAsset(kv.Value.mainTexture);
			kv.Value.mainTexture = null;
		}
	}

	/// <summary>
	/// Part of every resource key, so the same id loaded as two types makes two resources.
	/// </summary>
	public enum Type {
		Image, Audio, Binary, Text, Zip
	}
}
