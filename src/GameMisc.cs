/*
 * Builds the menu's interactive pieces (tappable images, collection covers and preview grids
 * inside swipe boxes) and the path from tapping a preview to starting a game. It also restores
 * purchases, formats times and shows a temporary info box. CreateCustomCover is built on
 * CreateTapableImage. CreatePreviews places the preview objects from Collection.CreatePreview and
 * loads or unloads them as the swipe box scrolls. OnPreviewTap and StartGame pass a
 * GKWindow.Argument whose slots hold the image collection (1), image index (2), shape collection
 * (3) and shape index (4). ShowInfotext keeps one static background reference, so it shows at most
 * one info box at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMisc {

	/// <summary>
	/// Pixel size is truncated to int after scaling, e.g. 163 * 1.5 = 244.5 gives 244. A tap only
	/// counts if the finger went down less than 0.5 s earlier and no drag cancelled it; a valid tap
	/// plays two sounds, shrinks the image to 95% and tweens it back.
	/// </summary>
	public static GKBase CreateTapableImage(this GKBase parent, int width, int height, float scale, Material material, Action onTap = null, bool tappable = true) {
		
		int w = (int)(width * scale);
		int h = (int)(height * scale);
		
		GKBase img = parent.CreateObject("image").CreateSprite(material, w, h);
		
		// A material with no texture gets a child sprite using the shared progress material,
		// offset 0.001 in z from the image.
		if (material != null && material.mainTexture == null) {
			GameKit.CreateSprite(img.CreateObject("new-obj"), GameRefs.instance.progress, w, h).transform.localPosition = new Vector3(0, 0, 0.001f);
		}
		
		// Handlers and the trigger collider are added only when tapping is enabled and a callback
		// exists; otherwise the image takes no input.
		if (tappable && onTap != null) {
			img.ghost = true;
			img.gameObject.AddComponent<BoxCollider>().isTrigger = true;
			
			// Shared by the three handlers below; 0 means there is no live press.
			float downTime = 0;
			
			img.onFingerDown += delegate(GKBase g, int finger, Vector3 pos) {
				downTime = Time.realtimeSinceStartup;
			};
			
			img.onDrag += delegate(GKBase g, int finger, Vector3 pos) {
				// Dragging farther than a squared length of 0.2 (about 0.45 units) clears the
				// press, so a swipe that starts on the image does not also fire the tap.
				if (downTime > 0 && pos.sqrMagnitude > 0.2f) downTime = 0;
			};
			
			// Captured on the first tap only, so quick repeated taps always shrink from the
			// original scale instead of compounding the 0.95 factor.
			Vector3? scl = null;
			
			img.onTap += delegate(GKBase g, int finger, int count) {
				
				// Example: finger down at 10.0 s and tap at 10.6 s gives 0.6 > 0.5, so the tap is
				// ignored.
				if (downTime == 0 || Time.realtimeSinceStartup - downTime > 0.5f) {
					return;
				}
				
				GKSounds.PlaySound("mouse_down", 0);
				GKSounds.PlaySound("mouse_up", 0.25f);
				
				if (scl == null) {
					scl = img.transform.localScale;
				}
				
				img.transform.localScale = new Vector3(scl.Value.x * 0.95f, scl.Value.y * 0.95f, 1);
				
				onTap();
				
				// The 0.3 s tween restores the size; OnFinal sets the exact stored scale again and
				// checks for a destroyed image first.
				img.Scale(0.3f).To(scl.Value.x, scl.Value.y).OnFinal(() => {
					if (img != null && img.transform != null) img.transform.localScale = scl.Value;
				}).Start();
			};
		}
		
		return img;
	}
	
	/// <summary>
	/// Base size is 163x187 times Main.scale, and tapping is disabled when onTap is null. The
	/// material is created per cover and destroyed in onDestroy along with the cover. Covers are
	/// spaced 1.75 units apart from the left edge of the swipe box, e.g. index 2 with swipeboxWidth
	/// 4 and scale 1 gives x = 3.5 - 2 = 1.5.
	/// </summary>
	public static GKBase CreateCustomCover(this GKBase parent, int index, Texture2D texture, object argument, Action<object> onTap, bool withBg = true) {
		
		var material = new Material(GameRefs.instance.AlphaBlendedShader) { mainTexture = texture };
		
		var img = parent.CreateTapableImage(163, 187, Main.scale, material, () => onTap(argument), onTap != null);
		
		if (withBg) {
			// The background template copy sits at z 0.01, behind the image.
			GameKit.CopyFrom(img.CreateObject("new-obj"), GameRefs.instance.collectionCover).transform.localPosition = new Vector3(0, 0, 0.01f);
		}
		
		img.transform.localPosition = new Vector3((index * 1.75f - Main.swipeboxWidth / 2) * Main.scale, 0);
		
		img.onDestroy += delegate {
			UnityEngine.Object.Destroy(material);
		};
		
		return img;
	}
	
	/// <summary>
	/// Does nothing for collections that are not downloaded. If arg is null, the window's argument
	/// copy is used. An image index is stored in slots 1/2 unless an image is already chosen and
	/// the index is a shape. A shape index is stored in 3/4, and the game starts only if an image
	/// is already set; otherwise the bundles window opens so the player can pick one. A non-shape
	/// tap starts the game with the chosen shape, or with GamePrefs' current shape if none is set.
	/// </summary>
	public static void OnPreviewTap(this GKWindow window, Collection collection, int index, GKWindow.Argument arg = null) {
		if (arg == null) arg = window.argumentCopy;
		
		if (collection.isDownloaded) {
			
			if (collection.isImagesCollection) {
				
				if (arg.Get<Collection>(1) == null || !collection.ShapeExists(index)) {
					arg.Set(1, collection).Set(2, index);
				}
			}
			
			if (collection.ShapeExists(index)) {
				
				arg.Set(3, collection).Set(4, index);
				
				if (arg.Get<Collection>(1) != null && arg.Get<int>(2) >= 0) {
					StartGame(window, arg);
				} else {
					window.SwitchTo(GameRefs.instance.bundlesWindow, GKWindow.Switch.Fade, arg);
				}
			}
			else if (arg.Get<Collection>(3) != null && arg.Get<int>(4) >= 0) {
				StartGame(window, arg);
			} else {
				var pair = GamePrefs.GetShapeCollection();
				arg.Set(3, pair.Key);
				arg.Set(4, pair.Value);
				StartGame(window, arg);
			}
		}
	}
	
	/// <summary>
	/// Indices in the argument are zero-based, while SavedGame receives them one-based (index 0
	/// becomes 1). The same argument is reused: slot 0 gets the saved game and slot 1 is
	/// overwritten with true.
	/// </summary>
	public static void StartGame(GKWindow window, GKWindow.Argument arg) {
		var imageCollection = arg.Get<Collection>(1);
		var shapeCollection = arg.Get<Collection>(3);
		var index = arg.Get<int>(2);
		var shapeIndex = arg.Get<int>(4);
		
		if (imageCollection.isImagesCollection) {
			GamePrefs.AddLastCollection(imageCollection.id);
		}
		
		var savedGame = new SavedGame(imageCollection, index + 1, shapeCollection, shapeIndex + 1);
		
		window.SwitchTo(GameRefs.instance.gameWindow, GKWindow.Switch.Fade, arg.Set(0, savedGame).Set(1, true));
	}
	
	/// <summary>
	/// Orders indices for the two-row grid, which fills columns top then bottom. Under 5 images the
	/// order stays natural. Otherwise entries are paired as (i, i + half); for 7 images, half = 3
	/// gives 0,3,1,4,2,5, and the loop below then appends the odd leftover 6. Under 5, that loop
	/// starts at the count and adds nothing.
	/// </summary>
	public static void CreatePreviews(GKSwipeBox swipebox, Collection collection, Action<Collection, int, GKWindow.Argument> onTap) {
		var list = new List<KeyValuePair<Collection, int>>(collection.imagesCount);
		
		if (collection.imagesCount < 5) {
			for (int i = 0; i < collection.imagesCount; i++) {
				list.Add(new KeyValuePair<Collection, int>(collection, i));
			}
		}
		else {
			for (int i = 0; i < collection.imagesCount / 2; i++) {
				list.Add(new KeyValuePair<Collection, int>(collection, i));
				list.Add(new KeyValuePair<Collection, int>(collection, i + collection.imagesCount / 2));
			}
		}
		
		for (int i = collection.imagesCount < 5 ? collection.imagesCount : collection.imagesCount / 2 * 2; i < collection.imagesCount; i++) {
			list.Add(new KeyValuePair<Collection, int>(collection, i));
		}
		
		CreatePreviews(swipebox, list, onTap, true);
	}
	
	/// <summary>
	/// ClearEvents runs first so handlers from an earlier call do not pile up. On each swipe,
	/// previews within two screen widths of the scroll position are loaded and all others are
	/// unloaded; every preview is unloaded while the box is hidden.
	/// </summary>
	public static void CreatePreviews(GKSwipeBox swipebox, List<KeyValuePair<Collection, int>> previews, Action<Collection, int, GKWindow.Argument> onTap, bool twoLine = false, GKWindow currentWindow = null, Collection moreButtonCollection = null) {
		var previewPositions = new float[previews.Count];
		
		swipebox.ClearEvents();
		swipebox.onSwipe += delegate(bool visible, Vector3 pos) {
			
			for (var i = 0; i < previewPositions.Length; i++) {
				if (visible && Mathf.Abs(-pos.x - previewPositions[i]) < GKResolutionManager.width * 2) {
					previews[i].Key.LoadPreview(previews[i].Value);
				} else {
					previews[i].Key.UnloadPreview(previews[i].Value);
				}
			}
		};
		
		var x = 0f;
		// dw is the column spacing and dx a left shift. Screens under 7 units tall use 2.8 and
		// 1.34, and 2.4 when they are also wider than 11. Screen width exactly 12.8 forces dx to
		// 1, because that check runs last.
		float dw = GKResolutionManager.height < 7 ? 2.8f : 3;
		float dx = GKResolutionManager.height < 7 ? 1.34f : 0;
		
		if (GKResolutionManager.width > 11 && GKResolutionManager.height < 7) {
			dx = 2.4f;
		}
		
		var yk = 1f;
		var ydif = 0f;
		
		if (GKResolutionManager.width == 12.8f && GKResolutionManager.height == 7.2f) {
			yk = 0.95f;
			ydif = -0.1f;
		}
		
		if (GKResolutionManager.width == 12.8f) {
			dx = 1;
		}
		
		for (int i = 0; i < previews.Count; i++) {
			
			var preview = previews[i].Key.CreatePreview(swipebox, previews[i].Value, onTap, false);
			
			float ix;
			var iy = 0f;
			
			if (twoLine) {
				// With under 5 previews, three go per row. For example, i = 4 gives ix = -dx and
				// iy = 0.1 - 1.22 * 0.5 * 2 = -1.12. Otherwise column is i / 2 and row is i % 2,
				// so even i sits at iy = 1.32 and odd i at -1.12.
				if (previews.Count < 5) {
					ix = (i % 3 - 1) * dw - dx;
					iy = 0.1f - 1.22f * ((i / 3) - 0.5f) * 2;
					
				} else {
					ix = (i / 2 - 1) * dw - dx;
					iy = 0.1f - 1.22f * ((i % 2) - 0.5f) * 2;
				}
				
				if (GKResolutionManager.height < 7) {
					ix += GKResolutionManager.width > 11 ? 0.2f : -0.1f;
				} else {
					ix -= 0.36f;
				}
				
			} else {
				ix = (i - 1) * dw - dx;
			}
			
			// Stored in the same scaled units as localPosition, so the swipe handler can compare
			// it with the scroll position.
			previewPositions[i] = ix * Main.previewScale;
			
			preview.transform.localPosition = new Vector3(ix * Main.previewScale, iy * Main.previewScale * yk + ydif);
			
			// Tracks the rightmost column in unscaled units, for the scroll limit below.
			x = Mathf.Max(x, ix);
			
			// Initial load covers only previews within 1.5 screen widths, comparing unscaled ix,
			// and only while the box is visible.
			if (swipebox.visible && ix < GKResolutionManager.width * 1.5f) {
				previews[i].Key.LoadPreview(previews[i].Value);
			}
		}
		
		// A "more" cover is added only when the grid shows fewer previews than the collection
		// holds. Tapping it opens the collection window with the collection in argument slot 0.
		if (currentWindow != null && moreButtonCollection != null) {
			if (previews.Count < moreButtonCollection.imagesCount) {
				
				var btn = swipebox.CreateCustomCover(previews.Count, GameRefs.instance.collectionMoreButton, null,
					
					delegate(object obj) {
						currentWindow.SwitchTo(GameRefs.instance.collectionWindow, GKWindow.Switch.Fade, new GKWindow.Argument().Set(0, moreButtonCollection));
					}, false);
				
				var ix = (previews.Count - 1) * dw - dx;
				btn.transform.localPosition = new Vector3(ix * Main.previewScale, 0);
				
				x = Mathf.Max(x, ix);
			}
		}
		
		// Scrolling snaps to one column. minimumPosition is the leftmost scroll offset; it is
		// clamped to at most 0 so a short list does not scroll, and tall screens add 0.4 to the
		// travel.
		swipebox.stickStep = Main.previewScale * dw;
		swipebox.minimumPosition.x = Mathf.Min(-(x - (dw + dx) + (GKResolutionManager.height > 7 ? 0.4f : 0f)) * Main.previewScale, 0);
	}
	
	/// <summary>
	/// A progress alert stays up until the completion callback. For each restored product id, the
	/// first matching non-free bundle and the first matching collection are marked paid, and
	/// entries whose productId is null, empty or "none" are skipped. A per-product PlayerPrefs flag
	/// is written, and the upgrade product id also turns off ads. Completion saves prefs, reports
	/// checkpoints and shows the count.
	/// </summary>
	public static void RestorePurchases(GKWindow window) {
		
		AlertWindow.ShowProgress("Connecting...");
		
		// Counts items that switch from unpaid to paid, so an item that was already paid adds
		// nothing, and one id matching both a bundle and a collection adds two.
		var cnt = 0;
		
		StoreKitExtension.RestorePurchases(productIdentifier => {
			
			foreach (var bundle in Main.bundles) {
				
				if (bundle.productId == null || bundle.productId == "none" || bundle.productId.Length == 0) continue;
				
				if (bundle.isFree == false && bundle.productId == productIdentifier) {
					if (!bundle.isPaid) {
						bundle.isPaid = true;
						cnt++;
					}
					break;
				}
			}
			
			foreach (var col in Main.collections.Values) {
				
				if (col.productId == null || col.productId == "none" || col.productId.Length == 0) continue;
				
				if (col.isFree == false && col.productId == productIdentifier) {
					if (!col.isPaid) {
						col.isPaid = true;
						cnt++;
					}
					break;
				}
			}
			
			PlayerPrefs.SetInt("product-" + productIdentifier + "-paid", 1);
			
			if (productIdentifier == Ela.appNode["upgrade_inapp_purchase_id"]) {
				GamePrefs.isAdsRemoved = true;
			}
			
		}, delegate(string error) {
			
			AlertWindow.ShowError("Failed!", error, "Close");
			
		}, () => {
			PlayerPrefs.Save();
			
			AdsPlugins.Checkpoint("purchases restored",
				"deviceModel", GKBinding.GetDeviceModel() + " " + SystemInfo.graphicsDeviceName + " " + Screen.width + "x" + Screen.height + " dpi:" + GKResolutionManager.dpi,
				"genuine", GamePrefs.genuine, "jailbroken", GKBinding.IsJailBroken() ? "Yes" : "No");
			
			AlertWindow.HideProgress();
			AlertWindow.Show("Success!", "Restored " + cnt + " purchases", "Ok");
			
			AdsPlugins.Checkpoint("purchases restored", "count", cnt.ToString());
		});
	}
	
	/// <summary>
	/// Example: 125 gives "2 min 5 sec", and 3725 gives "1 hour 2 min". Seconds are dropped once
	/// the value reaches an hour.
	/// </summary>
	public static string FormatTime(int seconds) {
		int ss = seconds % 60;
		
		if (seconds < 60) {
			return ss + " sec";
			
		} else {
			int mm = (seconds / 60) % 60;
			
			if (seconds < 60 * 60) {
				return mm + " min " + ss + " sec";
				
			} else {
				int hh = seconds / 3600;
				return hh + " hour " + mm + " min";
			}
		}
	}
	
	/// <summary>
	/// Month abbreviation follows the current culture of DateTime.ToString.
	/// </summary>
	public static string FormatTime(int seconds, DateTime date) {
		return FormatTime(seconds) + " on " + date.ToString("MMM dd, yyyy");
	}
	
	
	/// <summary>
	/// Non-null exactly while an info box is shown. The hide callback clears it, and the next call
	/// destroys the old box through it.
	/// </summary>
	private static GKObject infoBoxBackground = null;
	
	public static void ShowInfotext(string text) {
		
		if (text == null || text.Length == 0) return;
		
		string url = null;
		
		int urlStart = text.LastIndexOf("http://");
		
		if (urlStart >= 0) {
			var urlEnd = text.IndexOfAny(new [] { ' ', '\r', '\n', '\t' }, urlStart);
			
			if (urlEnd > 0) {
				url = text.Substring(urlStart, urlEnd - urlStart);
			} else {
				url = text.Substring(urlStart);
			}
			
			text = text.Replace(url, string.Empty).TrimEnd(new [] { '\r', '\n' });
		}
		
		var t = GameRefs.instance.infoText;
		
		// Same text already on screen: return so the animation does not restart.
		if (infoBoxBackground != null && t.text == text) return;
		
		// Cancels a hide already sliding the previous box out.
		GKTween.Stop("info-box-hide");
		// The earlier box's pending hide would hide this one early.
		GKTween.Stop("info-text");
		
		if (infoBoxBackground != null) UnityEngine.Object.Destroy(infoBoxBackground.gameObject);
		
		GameRefs.instance.infoBox.localPosition = new Vector3(0f, 8 * Main.scale);
		GameRefs.instance.infoBox.gameObject.SetActive(true);
		
		if (Jigsaw.instance != null) Jigsaw.instance.paused = true;
		
		t.gameObject.SetActive(true);
		
		t.text = text;
		// The mesh is rebuilt before its bounds are read to size the background.
		t.UpdateMesh();
		
		GKObject g;
		
		// The texture variant depends on retina. Each three-element array stretches only its
		// middle entry, from the text mesh width or height plus padding, so the background grows
		// with the text.
		if (!GKResolutionManager.isRetina) {
			g = t.CreateObject("background").CreateSprite(
				GameRefs.instance.infoBack1024, 32, 32, GameKit.Anchor.TopCenter, 3, 3, 
				new [] { 1f, (t.mesh.bounds.size.x  + 0.25f) * 100 / 10.666667f, 1f }, 
				new [] { 1f, (t.mesh.bounds.size.y  + 0.25f - 0.1f) * 100 / 10.666667f, 1f });
			
			g.transform.localPosition = new Vector3(0f, 0.18f, 0.1f);
		} else {
			g = t.CreateObject("background").CreateSprite(
				GameRefs.instance.infoBack2048, 64, 64, GameKit.Anchor.TopCenter, 3, 3, 
				new [] { 1f, (t.mesh.bounds.size.x  + 0.5f) * 100 / 21.333334f, 1f }, 
				new [] { 1f, (t.mesh.bounds.size.y  + 0.5f - 0.2f) * 100 / 21.333334f, 1f });
			
			g.transform.localPosition = new Vector3(0f, 0.36f, 0.1f);
		}
		
		// The box starts this far up, text height plus a margin, and hide slides it back to the
		// same Y.
		var infoTextY = t.mesh.bounds.size.y + 0.36f * Main.scale;
		
		GameRefs.instance.infoBox.localPosition = new Vector3(0f, infoTextY);
		
		g.gameObject.AddComponent<BoxCollider>();
		
		// Elastic drop over 0.5 s, resting lower by 0.2 * scale when the status bar is visible.
		GameRefs.instance.infoBox.Move(0.5f, 0).ToY(Main.statusBarVisible ? -0.2f * Main.scale : 0f).Ease(GKTween.Ease.easeOutElastic).Start();
		
		if (Jigsaw.instance != null) Jigsaw.instance.timer.isTransparent = true;
		
		infoBoxBackground = g;
		
		// A large ghost collider behind the box catches a finger-down anywhere around it, so
		// touching outside dismisses the box.
		var gBase = g.CreateBase("new-base");
		
		gBase.ghost = true;
		gBase.transform.localPosition = new Vector3(0, 0, 0.1f);
		gBase.gameObject.AddComponent<BoxCollider>().size = (new Vector3(12.74f * 2, 16.36f, 0.01f)) * 2;
		
		// Unpauses the game, cancels the auto-hide, stops tweens on the box, then slides it up.
		// The slide is tagged "info-box-hide" so a new ShowInfotext can cancel it; on completion
		// it destroys the background and clears the static reference.
		Action hide = () => {
			if (Jigsaw.instance != null) Jigsaw.instance.paused = false;
			
			GKTween.Stop("info-text");
			GKTween.Stop(g);
			
			if (Jigsaw.instance != null) Jigsaw.instance.timer.isTransparent = false;
			
			GameRefs.instance.infoBox.Move(0.25f, 0).ToY(infoTextY)
				.Tags("info-box-hide")
				.OnComplete(() => {
					UnityEngine.Object.Destroy(g.gameObject);
					infoBoxBackground = null;
					GameRefs.instance.infoBox.gameObject.SetActive(false);
				}).Start();
		};
		
		gBase.onFingerDown += (a, b, c) => hide();
		// Only a tap on the box itself opens the extracted link.
		g.onTap += (a1, a2, a3) => {
			hide();
			if (url != null) EtceteraAndroid.showCustomWebView(url, true, false);
		};
		
		// Auto-hides after 30 s; the "info-text" tag lets hide and the next call cancel this
		// delay.
		GKTween.Delay(30, hide).Tags("info-text").Start();
	}

}
