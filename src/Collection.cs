/*
 * Describes one downloadable puzzle collection and manages its files and textures. Download
 * fetches a zip, reads the collection's JSON to set the image count and paths, and then moves the
 * files into a per-id cache folder. isDownloaded and the shape and image checks look in that
 * folder. Cover and preview images load lazily into materials that fade in when a texture arrives
 * and are emptied on unload. Overlays combine an image with a shape mask from another collection
 * in one material, and the returned object's userData drives their loaders.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;

public class Collection
{
	public enum Paid
	{
		Free,
		Paid,
		Premium
	}
	
	public Category[] categories;
	public int id;
	public int imagesCount;
	public string title;
	public string description;
	public string productId;
	public string price;
	public string coverPath;
	public string previewsPath;
	public string imagesPath;
	public string musicPath;
	public string moreInfoUrl;
	public bool loadOnDemand;
	public float changed;
	public int downloadProgress;
	public Bundle bundle;
	public Paid paid = Paid.Premium;
	
	private GKResources.Loader coverLoader;
	private GKResources.Loader zipLoader;
	private Material coverMaterial;
	private Material[] previewMaterials;
	private GKResources.Loader[] previewLoaders;
	private bool[] previewLoaded;
	
	public bool isDownloaded
	{
		// A collection that is not loaded on demand always counts as present. Otherwise both the
		// cache folder and its app JSON must exist.
		get
		{
			return	!loadOnDemand ||
					(GKBinding.DirectoryExists(Ela.temporaryCachePath + "/data/" + id) &&
					GKBinding.FileExists(Ela.temporaryCachePath + "/data/" + id + "/app_" + id + ".json"));
		}
		// Only false has an effect: it clears all four paths and deletes the folder recursively.
		// Assigning true does nothing.
		set
		{
			if (!value)
			{
				if (isDownloaded)
				{
					coverPath = null;
					previewsPath = null;
					imagesPath = null;
					musicPath = null;
					
					Directory.Delete(Ela.temporaryCachePath + "/data/" + id, true);
				}
			}
		}
	}
	public bool isDownloading
	{
		get
		{
			// Non-null from the start of Download until its completion or error handler clears it.
			return zipLoader != null;
		}
	}
	
	public bool isPaid
	{
		// Any one source unlocks the collection: a free collection in a free bundle, a premium
		// collection with premium owned, a paid bundle that is not free, or a saved flag for this
		// id or for this product id.
		get
		{
			return	(isFree && bundle.isFree) ||
					(isPremium && GamePrefs.isPremium) ||
					!bundle.isFree && bundle.isPaid ||
					PlayerPrefs.GetInt("collection-" + id + "-paid", 0) == 1 ||
					PlayerPrefs.GetInt("product-" + productId + "-paid", 0) == 1;
		}
		// Writes only the per-collection flag, so assigning false still leaves isPaid true if
		// another source holds.
		set
		{
			PlayerPrefs.SetInt("collection-" + id + "-paid", value ? 1 : 0);
		}
	}
	
	public bool isFree
	{
		get
		{
			return paid == Paid.Free;
		}
	}
	
	public bool isPremium
	{
		get
		{
			return paid == Paid.Premium;
		}
	}
	
	public bool isImagesCollection
	{
		get
		{
			// Id -1 counts without any file check. Otherwise 1.jpg must exist, and a shape
			// collection also needs s1.jpg.
			return	id == -1 ||
					(isDownloaded &&
					GKBinding.FileExists(imagesPath + "/1.jpg") &&
					!(isShapesCollection && !GKBinding.FileExists(imagesPath + "/s1.jpg")));
		}
	}
	
	public bool isShapesCollection
	{
		get
		{
			// The category test needs no download, so a collection with a category named Puzzle
			// Shapes counts even before its files exist.
			return	(isDownloaded &&
					GKBinding.FileExists(imagesPath + "/1.unity3d")) ||
					(categories != null && Array.Exists(categories, obj => obj.name == "Puzzle Shapes"));
		}
	}
	
	public bool isOldShapes
	{
		get
		{
			return isShapesCollection && !GKBinding.FileExists(imagesPath + "/s1.jpg");
		}
	}
	
	public bool ShapeExists(int index)
	{
		// Shape files are numbered from 1, so index 0 checks 1.unity3d.
		return isDownloaded && GKBinding.FileExists(imagesPath + "/" + (index + 1) + ".unity3d");
	}
	
	public void Download()
	{
		if (isDownloaded || isDownloading) return;
		
		string destPath = Ela.temporaryCachePath + "/data/" + id;
		// Removes a folder left by an earlier attempt so the move below has a free destination.
		if (Directory.Exists(destPath))
		{
			Directory.Delete(destPath, true);
		}
		
		if (!Directory.Exists(Ela.temporaryCachePath + "/data"))
		{
			Directory.CreateDirectory(Ela.temporaryCachePath + "/data");
		}
		
		downloadProgress = 0;
		
		zipLoader = GKResources.Load("collection-" + id + ".zip", () => Ela.GetZipPath(id), GKResources.Type.Zip)
					.DontKeepInMemory;
		
		zipLoader.OnUpdate(f =>
		{
			// Progress arrives as a fraction and is kept as a whole percent, e.g. 0.456 becomes
			// 46.
			downloadProgress = Mathf.RoundToInt(f * 100);
		});
		
		zipLoader.OnComplete(srcPath =>
		{
			Hashtable ht = GKJSON.JsonDecode(GKBinding.ReadFile(srcPath + "/app_" + id + ".json"));
			// Paths are resolved against destPath, not srcPath, so they stay valid after the move
			// below.
			Ela.Node node = new Ela.Node(ht, destPath + "/");
			imagesCount = int.Parse(node["images_count"]);
			coverPath = GKResolutionManager.isRetina ? node.GetFilePath("coverimage2x") : node.GetFilePath("coverimage");
			previewsPath = node.GetDirPath("preview_images");
			imagesPath = node.GetDirPath("original_images");
			musicPath = node.GetDirPath("music");
			
			Directory.Move(srcPath, destPath);
			GKSounds.PlaySound("downloadFinished", 0);
			
			if (isImagesCollection)
				GamePrefs.AddLastCollection(id);
			
			AdsPlugins.Checkpoint("collection downloaded", new string[] {"title", title, "is-free",isFree ? "yes" : "no", "is-premium",isPremium ? "yes" : "no", "genuine",PlayerPrefs.GetString("genuine", string.Empty)});
			
			// Cleared before the music player and bundles are notified, so isDownloading already
			// reads false for them.
			zipLoader = null;
			
			GameRefs.instance.musicPlayer.AddCollection(this);
			
			Bundle.UpdateDownloadedCollections();
			
			GamePrefs.SetCurrent(this);
		});
		
		zipLoader.OnError(e =>
		{
			GKSounds.PlaySound("failed");
			// Clearing the loader lets a later Download call retry.
			zipLoader = null;
		});
		
		zipLoader.Start();
	}
	
	public void RemoveDownloads()
	{
		string destPath = Ela.temporaryCachePath + "/data/" + id;
		if (Directory.Exists(destPath))
		{
			Directory.Delete(destPath, true);
		}
	}
	
	public void LoadCover()
	{
		// The material and loader are built once per collection, and later calls only restart the
		// loader. The material starts fully transparent.
		if (coverMaterial == null)
		{
			coverMaterial = new Material(GameRefs.instance.AlphaBlendedShader);
			coverMaterial.color = new Color(1, 1, 1, 0);
			coverLoader = GKResources.Load("collection-cover-" + id, coverPath, () => Ela.GetCoverImagePath(id), GKResources.Type.Image)
						.RestartOnReachable.Tags("collections");
			coverLoader.OnImageLoaded((tex, w, h) =>
			{
				coverMaterial.mainTexture = tex;
				
				// Stops any running fade for this cover, then fades alpha from its current value
				// to 1.
				GKTween.Stop("collection-cover-" + id);
				GKTween.Value(0.2f, 0).From(coverMaterial.color.a).To(1)
						.OnUpdate((f) =>
						{
							coverMaterial.color = new Color(1, 1, 1, f);
						})
						.Tags("collection-" + id, "collection-cover-" + id)
						.Start();
			});
			// Unloading empties the texture but keeps the material, so the next load fills it
			// again.
			coverLoader.OnUnload(() =>
			{
				coverMaterial.mainTexture = null;
			});
		}
		
		coverLoader.Start();
	}
	
	public GKBase CreateCover(GKBase parent, int index = -1, System.Action<Collection> onTap = null)
	{
		LoadCover();
		GKBase obj = GameMisc.CreateTapableImage(parent, 163, 187, Main.scale, coverMaterial, () =>
		{
			onTap(this);
		}, onTap != null);
		
		if (index >= 0)
		{
			GKBase cur = GameKit.CopyFrom(GameKit.CreateObject(obj), GameRefs.instance.collectionCover);
			cur.transform.localPosition = new Vector3(0, 0, 0.01f);
		}
		
		// Row covers are spaced 1.75 apart starting at the left edge. For example, index 2 with
		// width 7 and scale 1 gives x = 3.5 - 3.5 = 0.
		obj.transform.localPosition = index < 0 ? new Vector3(0, 0.01f * Main.scale, -0.1f) : new Vector3((index * 1.75f - Main.swipeboxWidth / 2) * Main.scale, 0);
		return obj;
	}
	
	public void ClearCache()
	{
		Unload();
		GKResources.RemoveFromCache("collection-cover-" + id);
		coverPath = null;
	}
	
	public void Unload()
	{
		if (coverLoader != null) coverLoader.Unload();
		UnloadPreviews();
	}
	
	public bool IsPortrait(int index)
	{
		return PlayerPrefs.GetInt("preview-is-portrait-" + id + "-" + index, 0) == 1;
	}
	
	private void InitPreview(int index, bool shape = false)
	{
		// All three arrays are allocated together on first use, sized by imagesCount, and kept
		// until UnloadPreviews drops them.
		if (previewMaterials == null)
		{
			previewMaterials = new Material[imagesCount];
			previewLoaders = new GKResources.Loader[imagesCount];
			previewLoaded = new bool[imagesCount];
		}
		if (previewMaterials[index] == null)
		{
			previewMaterials[index] = new Material(GameRefs.instance.AlphaBlendedShader);
			previewMaterials[index].SetColor("_Color", new Color(1, 1, 1, 0));
		}
		if (previewLoaders[index] == null)
		{
			Action<Texture2D, int, int> setImage = (tex, width, height) => 
			{
				// Ignores callbacks that arrive after UnloadPreviews has dropped the arrays.
				if (previewMaterials == null || previewMaterials[index] == null) return;
				
				string tag = "preview-" + id + "-" + index;
				Material m = previewMaterials[index];
				if (tex != null)
				{
					GKTween.Stop(tag);
					GKTween.Value(0.2f, 0).From(m.GetColor("_Color").a).To(1)
							.OnUpdate((f) =>
							{
								m.SetColor("_Color", new Color(1, 1, 1, f));
							})
							.Tags("collection-" + id, tag)
							.Start();
				}
				m.mainTexture = tex;
				
				// An image taller than wide is recorded once in prefs, and a live preview found by
				// the name CreatePreview gives it is narrowed. The unload call passes 256 by 192,
				// so it never takes this branch.
				if (width < height && !IsPortrait(index))
				{
					PlayerPrefs.SetInt("preview-is-portrait-" + id + "-" + index, 1);
		
					GameObject obj = GameObject.Find(tag);
					if (obj != null)
					{
						obj.transform.localScale = new Vector3(0.5625f, 1, 1);
					}
				}
			};
			
			string srcFile = (index + 1).ToString();
			if (previewsPath != null && shape && GKBinding.FileExists(previewsPath + "/s" + srcFile + ".jpg")) srcFile = "s" + srcFile;
			
			if (previewsPath != null && GKResolutionManager.width > 20 && GKBinding.FileExists(previewsPath + "/" + srcFile + "@2x.jpg"))
				srcFile += "@2x";
			
			string srcPath = previewsPath == null ? null : previewsPath + "/" + srcFile + ".jpg";
			GKResources.Loader loader = GKResources.Load("collection-" + id + "-preview-" + index, srcPath, () => Ela.GetPreviewImage(id, index + 1),
														GKResources.Type.Image)
						.RestartOnReachable
						.Tags("collections", "collections-previews", "collection-previews-" + id);
			
			loader.OnImageLoaded((tex, w, h) =>
			{
				setImage(tex, w, h);
			});
			
			loader.OnUnload(() => setImage(null, 256, 192));
			
			previewLoaders[index] = loader;
		}
	}
	
	public void LoadPreview(int index)
	{
		// previewLoaded keeps Start and Unload paired per index. Both do nothing until InitPreview
		// has built the loader.
		if (previewLoaders != null && previewLoaders[index] != null && !previewLoaded[index])
		{
			previewLoaded[index] = true;
			previewLoaders[index].Start();
		}
	}
	
	public void UnloadPreview(int index)
	{
		if (previewLoaders != null && previewLoaders[index] != null && previewLoaded[index])
		{
			previewLoaded[index] = false;
			previewLoaders[index].Unload();
		}
	}
	
	public GKBase CreatePreview(GKBase parent, int index, Action<Collection, int, GKWindow.Argument> onTap = null, bool shape = false)
	{
		InitPreview(index, shape);
		GKBase obj = GameMisc.CreateTapableImage(parent, 256, 192, Main.previewScale, previewMaterials[index], () =>
		{
			onTap(this, index, null);
		}, onTap != null);
		obj.name = "preview-" + id + "-" + index;
		
		GKBase cur = GameKit.CopyFrom(GameKit.CreateObject(obj), GameRefs.instance.collectionPreviewCover);
		cur.transform.localPosition = GKResolutionManager.isRetina ? new Vector3(-0.01f, -0.03f, 0.01f) : new Vector3(0, GKResolutionManager.height < 7 ? -0.01f : -0.02f, 0.01f);
		cur.transform.localScale = GKResolutionManager.isRetina ? Vector3.one : new Vector3(Main.previewScale, Main.previewScale, 1);
		if (IsPortrait(index))
		{
			obj.transform.localScale = new Vector3(0.5625f, 1, 1);
		}
		return obj;
	}
	
	public void UnloadPreviews()
	{
		if (previewMaterials != null)
		{
			// Stops every tween tagged with this id, cover fades included, before the materials
			// they animate are destroyed.
			GKTween.Stop("collection-" + id);
			
			for (int i = 0; i < imagesCount; i++)
			{
				if (previewLoaders[i] != null) previewLoaders[i].Unload();
				if (previewMaterials[i] != null) UnityEngine.Object.Destroy(previewMaterials[i]);
			}
			
			previewLoaded = null;
			previewLoaders = null;
			previewMaterials = null;
		}
	}
	
	public static void InitOverlays()
	{
		overlayLoadersDict.Clear();
	}
	
	public static void UnloadOverlays()
	{
		foreach (var loader in overlayLoadersDict.Values)
			loader.Unload();
		
		overlayLoadersDict.Clear();
	}
	
	private static Dictionary<string, GKResources.Loader> overlayLoadersDict = new Dictionary<string, GKResources.Loader>(32);
	
	public GKBase CreateOverlay(GKBase parent, int width, int height, string imagePath, Collection mask, int maskIndex, object argument, Action<object> onTap, bool blind = false, bool mipmaps = false)
	{
		// Each overlay gets its own transparent material copy. Width not greater than height swaps
		// the shape UV, and width less than height also uses the portrait mask.
		var imgMaterial = new Material(GameRefs.instance.mainCoverMaterial);
		imgMaterial.SetFloat("_Alpha", 0);
		imgMaterial.SetFloat("_SwapShapeUV", width > height ? 0 : 1);
		
		if (width < height) imgMaterial.SetTexture("_ImageTex", GameRefs.instance.mainCoverMaskPortrait);
		
		// The material's instance id makes the fade tag unique to this overlay.
		string tag = "overlay-" + imgMaterial.GetInstanceID();
		string maskPath = mask.imagesPath + "/s" + maskIndex + (GKResolutionManager.isRetina ? "@2x.jpg" : ".jpg");
		if (!GKBinding.FileExists(maskPath))
		{
			maskPath = mask.imagesPath + "/" + maskIndex + (GKResolutionManager.isRetina ? "@2x.jpg" : ".jpg");
			if (!GKBinding.FileExists(maskPath)) maskPath = mask.imagesPath + "/" + maskIndex + ".jpg";
		}
		
		GKResources.Loader imgLoader = null;
		if (!blind)
		{
			imgLoader = GKResources.Load(null, imagePath, GKResources.Type.Image)
						.Tags("overlay", "collections-previews");
			
			imgLoader.OnComplete((tex, w, h) =>
			{
				if (imgMaterial != null)
				{
					imgMaterial.SetTexture("_MainTex", tex);
					
					GKTween.Stop(tag);
					GKTween.Value(0.2f, 0).From(imgMaterial.GetFloat("_Alpha")).To(1)
							.OnUpdate((f) =>
							{
								imgMaterial.SetFloat("_Alpha", f);
							})
							.Tags(tag, "overlays")
							.Start();
				}
			});
			
			imgLoader.OnUnload(() =>
			{
				GKTween.Stop(tag);
				
				if (imgMaterial != null)
				{
					imgMaterial.SetTexture("_MainTex", null);
					imgMaterial.SetFloat("_Alpha", 0);
				}
			});
			
			imgLoader.mipmaps = mipmaps;
		}
		else
		{
			// Blind overlays have no image loader and show the default shape image at full alpha
			// at once.
			imgMaterial.SetTexture("_MainTex", GameRefs.instance.shapeDefaultImage);
			imgMaterial.SetFloat("_Alpha", 1);
		}
		
		GKResources.Loader imgMaskLoader = GKResources.Load(null, maskPath, GKResources.Type.Image)
					.Tags("overlay", "collections-previews");
		
		imgMaskLoader.OnComplete((tex, w, h) =>
		{
			if (imgMaterial != null) imgMaterial.SetTexture("_ShapeTex", tex);
		});
		
		imgMaskLoader.OnUnload(() =>
		{
			if (imgMaterial != null) imgMaterial.SetTexture("_ShapeTex", null);
		});
		
		imgMaskLoader.mipmaps = mipmaps;
		
		GKBase obj = GameMisc.CreateTapableImage(parent, width, height, Main.scale, imgMaterial, () => onTap(argument), true);
		
		// Setting the captured material to null makes any later loader callback skip it.
		obj.onDestroy += () =>
		{
			if (!blind) imgLoader.Unload();
			imgMaskLoader.Unload();
			
			UnityEngine.Object.Destroy(imgMaterial);
			imgMaterial = null;
		};
		
		// True starts the loaders and stamps the rendered frame. False unloads only loaders not
		// started in that same frame, so a load and an unload in one frame keep the image.
		obj.userData = (Action<bool>)((bool load) =>
		{
			if (load)
			{
				if (!blind)
				{
					imgLoader.Start();
					imgLoader.frame = Time.renderedFrameCount;
				}
				
				imgMaskLoader.Start();
				imgMaskLoader.frame = Time.renderedFrameCount;
			}
			else
			{
				if (!blind && imgLoader.frame != Time.renderedFrameCount) imgLoader.Unload();
				if (imgMaskLoader.frame != Time.renderedFrameCount) imgMaskLoader.Unload();
			}
		});
		
		return obj;
	}
	
	public GKBase CreateOverlay(GKBase parent, int width, int height, int index, Collection mask, int maskIndex, object argument, Action<object> onTap, bool blind = false, bool mipmaps = false)
	{
		// Retina uses the full image and falls back to the preview. Otherwise the @2x preview is
		// used without a check.
		string imgPath = GKResolutionManager.isRetina ? imagesPath + "/" + index + ".jpg" : previewsPath + "/" + index + "@2x.jpg";
		if (GKResolutionManager.isRetina && !GKBinding.FileExists(imgPath)) imgPath = previewsPath + "/" + index + ".jpg";
		
		return CreateOverlay(parent, width, height, imgPath, mask, maskIndex, argument, onTap, blind, mipmaps);
	}
}
