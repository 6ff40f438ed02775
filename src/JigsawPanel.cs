/*
 * Runs a sliding tray for puzzle pieces that lie outside the board, in a Horizontal or Vertical
 * layout, with an opposite instance it can hand its pieces to. Open zooms the board to fit,
 * gathers out-of-bounds pieces into the pieces list, shuffles them and places them in slots one
 * unit apart. Close slides the tray back, and Finish returns every listed piece to the board.
 * PutToPanel and PickPiece move single pieces in and out, and AdjustPieces re-slots the rest and
 * updates the swipebox scroll limit. Handlers wired in Awake let the arrow button and swipebox
 * drag the tray, sharing panelDragged and a direction lock from finger-down through drag to
 * finger-up; Init must run first, since it sets bounds and the list.
 */
using UnityEngine;
using System.Collections.Generic;

public class JigsawPanel: MonoBehaviour {
	public Jigsaw jigsaw;
	public GKBase panel, arrowButton;
	public GKSwipeBox swipebox, blocker;
	public GKBase switchButton;
	public JigsawPanel oppositePanel;
	public Jigsaw.PanelType panelType;
	
	[System.NonSerialized]
	public bool isActive, isAbovePanel;

	[System.NonSerialized]
	public List<Piece> pieces;

	Rect bounds;
	bool panelDragged;

	void Awake() {
		// Without a jigsaw reference no handlers are wired, so the panel does nothing.
		if (jigsaw == null) return;

		// Shared by the arrow and swipebox drag handlers: set on the first real drag step to
		// whichever axis moved more, and kept for the rest of that drag.
		bool leftRightDragging = false;

		arrowButton.onTap += delegate (GKBase gk, int finger, int tapCount) {
			// Ignored when the finger moved the tray, so a drag does not also toggle it.
			if (panelDragged) return;
			GKSounds.PlaySound ("panel-open", 0);
			if (!isActive) Open();
			else Close();
		};

		Vector3 panelPosition = Vector3.zero;
		arrowButton.onFingerDown += delegate (GKBase gk, int finger, Vector3 position) {
			panelDragged = false;
			GKSounds.PlaySound ("mouse_down");
		};
		arrowButton.onFingerUp += delegate (GKBase gk, int finger) {
			if (!panelDragged) return;
			if (panelType == Jigsaw.PanelType.Horizontal) {
				// The arrow turns to 0 degrees when the tray ended at x > 0, else 180; past -3 or
				// 3 the tray snaps closed or fully open, and between them it stays where it was
				// released.
				GKTweenExtension.Rotate(arrowButton, 0.4f, 0).ToZ(panel.transform.localPosition.x > 0 ? 0 : 180).Start();
				if (panel.transform.localPosition.x < -3) Close();
				else if (panel.transform.localPosition.x > 3) GKTweenExtension.Move(panel, 0.4f, 0).ToX(bounds.xMax).OnUpdate(UpdateClipping).Tags("jigsaw-game").Start();
				// Only the coordinate across the slide axis is saved, and Init restores it.
				GamePrefs.panelPositionY = panel.transform.localPosition.y;
			}
			else {
				// Vertical mirror of the case above: 90 or 270 degrees, and below -3 snaps open to
				// yMin while above 3 closes.
				GKTweenExtension.Rotate(arrowButton, 0.4f, 0).ToZ(panel.transform.localPosition.y > 0 ? 90 : 270).Start();
				if (panel.transform.localPosition.y < -3) GKTweenExtension.Move(panel, 0.4f, 0).ToY(bounds.yMin).OnUpdate(UpdateClipping).Tags("jigsaw-game").Start();
				else if (panel.transform.localPosition.y > 3) Close();
				GamePrefs.panelPositionX = panel.transform.localPosition.x;
			}
			GKSounds.PlaySound ("mouse_up", 0.1f);
		};
		arrowButton.onDrag += delegate(GKBase gk, int finger, Vector3 deltaPosition) {
			// Stops any running slide tween so it does not fight the finger.
			GKTween.Stop(panel);
			if (!panelDragged) {
				// Moves under 0.05 on both axes do not start a drag. Once it starts, panelPosition
				// holds where the tray was, and each delta is added to that start point rather
				// than to the current position.
				if (Mathf.Max(Mathf.Abs(deltaPosition.x), Mathf.Abs(deltaPosition.y)) < 0.05f) return;
				leftRightDragging = Mathf.Abs(deltaPosition.x) > Mathf.Abs(deltaPosition.y);
				panelPosition = panel.transform.localPosition;
			}
			Vector3 pos = panelPosition;
			// A closed Horizontal tray can only move along y and a closed Vertical one only along
			// x; when open, the locked direction decides. Both coordinates are then clamped into
			// bounds.
			if (leftRightDragging && (isActive || panelType != Jigsaw.PanelType.Horizontal)) pos.x += deltaPosition.x;
			else if (isActive || panelType != Jigsaw.PanelType.Vertical) pos.y += deltaPosition.y;
			pos.x = Mathf.Clamp(pos.x, bounds.xMin, bounds.xMax);
			pos.y = Mathf.Clamp(pos.y, bounds.yMin, bounds.yMax);
			panel.transform.localPosition = pos;
			UpdateClipping();
			panelDragged = true;
		};

		bool swipeboxDrag = false;
		swipebox.onFingerDown += delegate(GKBase gk, int finger, Vector3 position) {
			isAbovePanel = true;
			panelDragged= false;
			swipeboxDrag = true;
		};

		swipebox.onFingerUp += delegate(GKBase gk, int finger) {
			if (!panelDragged || !swipeboxDrag) return;
			if (panelType == Jigsaw.PanelType.Horizontal) GamePrefs.panelPositionY = panel.transform.localPosition.y;
			else GamePrefs.panelPositionX = panel.transform.localPosition.x;
		};
		swipebox.onDrag += delegate(GKBase gk, int finger, Vector3 deltaPosition) {
			if (!swipeboxDrag) return;
			GKTween.Stop(panel);
			if (!panelDragged) {
				if (Mathf.Max(Mathf.Abs(deltaPosition.x), Mathf.Abs(deltaPosition.y)) < 0.05f) return;
				// While any active touch holds a piece the gesture belongs to that piece, so the
				// tray is not moved for the rest of it.
				foreach (JigsawTouchManager.JigsawTouchInfo t in jigsaw.touchManager.jigsawTouches) {
					if (t.active && t.piece != null) { swipeboxDrag = false; return; }
				}
				leftRightDragging = Mathf.Abs(deltaPosition.x) > Mathf.Abs(deltaPosition.y);
				// Drags along the tray's own axis (left-right on Horizontal, up-down on Vertical)
				// are left to the swipebox for scrolling pieces; only cross-axis drags move the
				// tray.
				if (panelType == Jigsaw.PanelType.Horizontal && leftRightDragging || panelType == Jigsaw.PanelType.Vertical && !leftRightDragging) {
					swipeboxDrag = false;
					return;
				}
				panelPosition = panel.transform.localPosition;
			}
			Vector3 pos = panelPosition;
			if (leftRightDragging && (isActive || panelType != Jigsaw.PanelType.Horizontal)) pos.x += deltaPosition.x;
			else if (isActive || panelType != Jigsaw.PanelType.Vertical) pos.y += deltaPosition.y;
			pos.x = Mathf.Clamp(pos.x, bounds.xMin, bounds.xMax);
			pos.y = Mathf.Clamp(pos.y, bounds.yMin, bounds.yMax);
			panel.transform.localPosition = pos;
			UpdateClipping();
			panelDragged= true;
		};
		swipebox.onSwipe += delegate(bool visible, Vector3 position) {
			// After a swipe, only pieces with x below the arrow button (Horizontal) or y above it
			// (Vertical) keep a live collider.
			if (pieces == null) return;
			Vector3 p = arrowButton.transform.position;
			if (panelType == Jigsaw.PanelType.Horizontal) {
				foreach (Piece piece in pieces) piece.collider.enabled = piece.tr.position.x < p.x;
			}
			else {
				foreach (Piece piece in pieces) piece.collider.enabled = piece.tr.position.y > p.y;
			}
		};

		switchButton.onTap += delegate(GKBase gk, int finger, int tapCount) {
			// Touches stay off until the hand-off below has finished.
			GKTouchManager.DisableAllTouches();
			Hide(delegate() {
				// switch panels
				Jigsaw.instance.panelType = oppositePanel.panelType;
				Jigsaw.instance.panel = oppositePanel;
				pieces.ForEach (delegate (Piece p) {
					p.tr.parent = oppositePanel.swipebox.transform;
				});
				GameWindow.instance.gameUI.HideHelpers(0);
				// Init replaces the opposite panel's list, so the shared pieces are assigned after
				// it; this panel then drops its reference, since the list now belongs to the
				// opposite one.
				oppositePanel.Init();
				oppositePanel.pieces = pieces;
				oppositePanel.gameObject.SetActive(true);
				oppositePanel.isActive = true;
				oppositePanel.UpdatePiecesPositions();
				oppositePanel.OpenPanel();
				// Stores 0 for Horizontal and 1 for Vertical.
				PlayerPrefs.SetInt("jigsaw-panel-type", oppositePanel.panelType == Jigsaw.PanelType.Horizontal ? 0 : 1);
				
				gameObject.SetActive(false);
				GKTouchManager.EnableAllTouches();
				pieces = null;
			});
		};

		swipebox.onFingerOver += delegate(GKBase gk, int finger) { 
			isAbovePanel = true;
			// make piece above
			foreach (JigsawTouchManager.JigsawTouchInfo t in Jigsaw.instance.touchManager.jigsawTouches) {
				// Only a single piece dragged from the board, not a group of connected ones, is
				// drawn over the tray.
				if (t.piece != null && t.piece.connectedPieces.Count == 1 && !t.piece.onPanel) {
					Piece p = t.piece;
				 	// Each piece gets its own copy of the clipped material once, with a clip rect
				 	// wide enough to show it whole and render queue 3010 so it draws after the
				 	// tray; later passes reuse the copy.
				 	if (p.ownMaterial == null) {
						p.ownMaterial = new Material(p.clippedMaterial);
						p.ownMaterial.SetVector("_ClipRect", new Vector4(0, 0, 40, 40));
						p.ownMaterial.renderQueue = 3010;
					}
					t.piece.renderer.sharedMaterial = p.ownMaterial;
					t.piece.isAbovePanel = true;
				}
			}
		};

		swipebox.onFingerOut += delegate(GKBase gk, int finger) { 
			isAbovePanel = false;
			foreach (JigsawTouchManager.JigsawTouchInfo t in Jigsaw.instance.touchManager.jigsawTouches) {
				// Reverts only pieces this handler raised, back to their normal material.
				if (t.piece != null && t.piece.connectedPieces.Count == 1 && !t.piece.onPanel && t.piece.isAbovePanel) {
					// make piece below
					t.piece.renderer.sharedMaterial = t.piece.material;
					t.piece.isAbovePanel = false;
				}
			}
		};
	}

	/// <summary>
	/// Clips board rendering to the area the tray does not cover, passing a centre and a size. With
	/// a Horizontal tray at x = 5, maxX = 5 - 1.0 = 4.0, so the rect is centred at x = -5.2 with
	/// width 18.4 and height 7.68.
	/// </summary>
	void UpdateClipping() {
		if (panelType == Jigsaw.PanelType.Horizontal) 	{
			float minX = -14.4f;
			float maxX = panel.transform.localPosition.x - 0.16f - 0.84f;
			jigsaw.SetClipping(new Vector4((maxX + minX) / 2, 0, maxX - minX, 7.68f));	
		}
		else {
			float minY = panel.transform.localPosition.y + 0.18f - (Main.statusBarVisible ? 0.2f * Main.scale : 0) + 0.84f;
			float maxY = 4;
			jigsaw.SetClipping(new Vector4(0, (maxY + minY) / 2, 14, maxY - minY));
		}
	}

	/// <summary>
	/// Puts the tray in its hidden spot: Horizontal at x = xMin - 2 and Vertical at y = yMax + 2,
	/// the same spots Hide tweens to; Show moves it to xMin or yMax, and opening moves it to xMax
	/// or yMin.
	/// </summary>
	public void Init() {
		pieces = new List<Piece>(32);
		bounds = new Rect(0, 0, 0, 0);
		
		panelDragged = false;
		isActive = false;

		Vector3 pos = panel.transform.localPosition;

		if (panelType == Jigsaw.PanelType.Horizontal) {
			bounds = ResolutionSpecificParams.horizontalPanelBounds; 
			if (Main.statusBarVisible) {
				// When the status bar shows, the lower bound moves up, and at scales above 1 the
				// upper bound moves too.
				bounds.yMin += 0.2f * Main.scale;
				if (Main.scale > 1) bounds.yMax += 0.11f * Main.scale;
			}
			pos.x = bounds.xMin - 2;
			pos.y = GamePrefs.panelPositionY;
			// A saved y outside the bounds is replaced by a spot 1.1 above yMin, plus 0.2 on
			// screens under 7 units tall.
			if (pos.y < bounds.yMin || pos.y > bounds.yMax) pos.y = bounds.yMin + 1.1f + (GKResolutionManager.height < 7 ? 0.2f : 0);
			arrowButton.transform.localEulerAngles = new Vector3(0, 0, 180);
		}
		else {
			bounds = ResolutionSpecificParams.verticalPanelBounds;
			if (Main.statusBarVisible) {
				bounds.yMin += 0.2f * Main.scale;
				if (Main.scale > 1) bounds.yMax += 0.11f * Main.scale;
			}
			pos.x = GamePrefs.panelPositionX;
			// Same fallback mirrored: 1.1 inside xMax, plus 0.2 on short screens.
			if (pos.x < bounds.xMin || pos.x > bounds.xMax) pos.x = bounds.xMax - 1.1f - (GKResolutionManager.height < 7 ? 0.2f : 0);
			pos.y = bounds.yMax + 2;
			arrowButton.transform.localEulerAngles = new Vector3(0, 0, 90);
		}

		panel.transform.localPosition = pos;
		swipebox.ghost = true;
		UpdateClipping();
	}

	public void Show() {
		if (panelType == Jigsaw.PanelType.Horizontal) {
			GKTweenExtension.Move(panel, 0.25f, 0).ToX(bounds.xMin).Tags("jigsaw-game").Start();
		}
		else {
			GKTweenExtension.Move(panel, 0.25f, 0).ToY(bounds.yMax).Tags("jigsaw-game").Start();
		}
	}

	public void Hide(System.Action onComplete = null) {
		if (panelType == Jigsaw.PanelType.Horizontal) {
			GKTweenExtension.Move(panel, 0.25f, 0).ToX(bounds.xMin - 2).OnUpdate(UpdateClipping).OnComplete(onComplete).Tags("jigsaw-game").Start();

			// Saved at once; the tween moves only the slide axis, so this coordinate is already
			// final.
			GamePrefs.panelPositionY = panel.transform.localPosition.y;
		}
		else {
			GKTweenExtension.Move(panel, 0.25f, 0).ToY(bounds.yMax + 2).OnUpdate(UpdateClipping).OnComplete(onComplete).Tags("jigsaw-game").Start();
			GamePrefs.panelPositionX = panel.transform.localPosition.x;
		}
	}

	public void PutToPanel(Piece piece) {
		// Stops the tween tagged with the main piece's index before the piece is laid on the tray.
		GKTween.Stop("move-z-" + piece.mainPiece.index);

		Vector3 pos = piece.tr.position;

		int index = -1;
		float dist = 9999;

		// Slots run toward lower x in list order, so the piece goes just after the nearest visible
		// piece with a greater x; when there is none, index stays -1 and the piece goes first.
		if (panelType == Jigsaw.PanelType.Horizontal) {
			for (int i = 0; i < pieces.Count; i ++) {
				if (!pieces[i].gameObject.activeSelf) continue;

				float d = pieces[i].tr.position.x - pos.x;
				if (d > 0 && dist > d) {
					dist = d;
					index = i;
				}
			}

			pieces.Insert(index + 1, piece);
		}

		// Vertical slots rise in list order, so the piece goes just before the nearest visible
		// piece at or above it, or at the end when there is none.
		if (panelType == Jigsaw.PanelType.Vertical) {
			for (int i = 0; i < pieces.Count; i ++) {
				if (!pieces[i].gameObject.activeSelf) continue;

				float d = pieces[i].tr.position.y - pos.y;
				if (d >= 0 && dist > d) {
					dist = d;
					index = i;
				}
			}

			if (index < 0) pieces.Add(piece);
			else pieces.Insert(index, piece);
		}
		
		piece.collider.enabled = false;
		piece.onPanel = true;
		piece.tr.parent = swipebox.transform;
		piece.tr.position = pos;
		// Scales so the longer side becomes 0.84: a 1.2 by 1.0 mesh gets scale 0.7.
		float maxSize = Mathf.Max(piece.pieceMesh.bounds.size.x, piece.pieceMesh.bounds.size.y);
		piece.panelScale = new Vector3(0.84f / maxSize, 0.84f / maxSize, 1);
		GKTweenExtension.Scale(piece, 0.2f, 0).To(piece.panelScale).Tags("jigsaw-game").OnComplete(delegate() { piece.collider.enabled = true; }).Start();
		// Centres the piece on the tray's cross axis and moves it slightly forward in z;
		// AdjustPieces then tweens it along the slot axis.
		if (panelType == Jigsaw.PanelType.Horizontal) piece.tr.localPosition = new Vector3(piece.tr.localPosition.x, 0, -0.001f);
		else piece.tr.localPosition = new Vector3(0, piece.tr.localPosition.y, -0.001f);
		piece.shadow.renderer.enabled = false;
		piece.collider.enabled = true;
		piece.isAbovePanel = false;
		AdjustPieces();
	}

	public void PickPiece(Piece piece) {
		swipebox.StopDragging();
		
		// Back on the board, the current local position becomes the piece's stored position, which
		// Finish also uses.
		piece.tr.parent = jigsaw.board;
		piece.position = piece.tr.localPosition;
		piece.onPanel = false;
		GKTweenExtension.Scale(piece, 0.25f, 0).To(1, 1).Tags("jigsaw-game").Start();
		piece.isAbovePanel = true;

		pieces.Remove(piece);

		AdjustPieces();
		
		if (piece.isAbovePanel) {
			if (piece.ownMaterial == null) {
				piece.ownMaterial = new Material(piece.clippedMaterial);
				piece.ownMaterial.SetVector("_ClipRect", new Vector4(0, 0, 40, 40));
				piece.ownMaterial.renderQueue = 3010;
			}
			piece.renderer.sharedMaterial = piece.ownMaterial;
		}
		else piece.renderer.sharedMaterial = piece.material;
	}

	/// <summary>
	/// Tweens each visible piece to a slot one unit from the last and sets the swipebox scroll
	/// limit from where the slots end. With onlyEdges, non-edge pieces are skipped, so edge pieces
	/// close the gaps.
	/// </summary>
	void AdjustPieces(bool onlyEdges = false) {
		if (panelType == Jigsaw.PanelType.Horizontal) {
			float pos = 2.2f;
			for (int i = 0; i < pieces.Count; i ++) {
				Piece p = pieces[i];
				if (onlyEdges && !p.isEdge || !p.gameObject.activeSelf) continue;
				if (p.tr.localPosition.x != pos) GKTweenExtension.Move(p, 0.25f, 0).ToX(pos).Tags("jigsaw-game").Start();
				pos --;
			}
			// With three pieces the slots are 2.2, 1.2 and 0.2, pos ends at -0.8, and the limit is
			// 0.8 - 9.65 - offset, never below minimumPosition.x.
			swipebox.maximumPosition = new Vector3(Mathf.Max(-pos - 9.65f - ResolutionSpecificParams.horizontalPanelSwipeboxMaxPos, swipebox.minimumPosition.x), 0, 0);
			
		}
		else {
			float pos = -2.75f;
			for (int i = 0; i < pieces.Count; i ++) {
				Piece p = pieces[i];
				if (onlyEdges && !p.isEdge || !p.gameObject.activeSelf) continue;
				if (p.tr.localPosition.y != pos) GKTweenExtension.Move(p, 0.25f, 0).ToY(pos).Tags("jigsaw-game").Start();
				pos ++;
			}
			
			// With three pieces the slots are -2.75, -1.75 and -0.75, pos ends at 0.25, and the
			// limit is min(7.0, maximumPosition.y).
			swipebox.minimumPosition = new Vector3(0, Mathf.Min(-pos + 7.25f, swipebox.maximumPosition.y), 0);
		}
	}

	/// <summary>
	/// Places every listed piece in its slot at once, with no tween and no visibility check, and
	/// reparents it to the swipebox; used after the list is filled or handed over.
	/// </summary>
	void UpdatePiecesPositions() {
		if (panelType == Jigsaw.PanelType.Horizontal) {
			float pos = 2.2f;
			for (int i = 0; i < pieces.Count; i ++) {
				Piece p = pieces[i];
				p.tr.parent = swipebox.transform;
				p.tr.localPosition = new Vector3(pos, 0, -0.001f);
				pos --;
			}
			// Like the limit in AdjustPieces, but with its own resolution offset worked out inline.
			swipebox.maximumPosition = new Vector3(Mathf.Max(-pos - 9.65f - (GKResolutionManager.height < 7 ? (GKResolutionManager.width > 11 ? 3.1f : 1.1f) : 0), swipebox.minimumPosition.x), 0, 0);
		}
		else {
			float pos = -2.75f;
			for (int i = 0; i < pieces.Count; i ++) {
				Piece p = pieces[i];
				p.tr.parent = swipebox.transform;
				p.tr.localPosition = new Vector3(0, pos, -0.001f);
				pos ++;
			}
			swipebox.minimumPosition = new Vector3(0, Mathf.Min(-pos + 7.25f, swipebox.maximumPosition.y), 0);
		}
	}
	
	/// <summary>
	/// Static, so the zoom saved by one panel's Open is restored by whichever panel runs Finish.
	/// </summary>
	static Vector2 savedZoom;

	public void Open() {
		if (isActive) return;
		isActive = true;
		// Touches stay off until the slide in OpenPanel completes.
		GKTouchManager.DisableAllTouches();
		GameWindow.instance.gameUI.HideHelpers(0);
		jigsaw.touchManager.zoomPanEnabled = false;
		jigsaw.UpdateBounds();

		savedZoom = jigsaw.touchManager.zoom.current;
		// Zoom that fits the board into 934 units of width: a mask 467 wide gives 2. It also
		// becomes the lowest zoom allowed while the tray is open.
		float fitZoom = 934f / Jigsaw.instance.mask.width;
		jigsaw.touchManager.zoomLowLimit = fitZoom;
		jigsaw.touchManager.zoom.current = new Vector2(fitZoom, fitZoom);
		jigsaw.touchManager.zoom.SetTarget(new Vector2(fitZoom, fitZoom));
		jigsaw.touchManager.scrollBoard.current = Vector2.zero;
		jigsaw.touchManager.scrollBoard.SetTarget(Vector2.zero);
		GameWindow.instance.gameUI.UpdateZoomControl();

		GKTweenExtension.Scale(jigsaw, 0.25f, 0).To(fitZoom, fitZoom).Tags("jigsaw-game").Start();
		GKTweenExtension.Move(jigsaw.board, 0.25f, 0).To(0, 0).Start();
		GKTweenExtension.Move(jigsaw, 0.25f, 0).To(0, 0).Tags("jigsaw-game").Start();
		GKSounds.PlaySound("panel-open");

		// Waits out the 0.25 s zoom and move tweens, then gathers every piece whose stored
		// position lies outside the board bounds onto the tray.
		GKTweenExtension.Delay(this, 0.25f, delegate() {

			foreach (Piece p in jigsaw.pieces) {
				if (p.position.x < jigsaw.bounds.xMin || p.position.x > jigsaw.bounds.xMax || p.position.y < jigsaw.bounds.yMin || p.position.y > jigsaw.bounds.yMax) {
					p.onPanel = true;
					p.tr.parent = swipebox.transform;
					float maxSize = Mathf.Max(p.pieceMesh.bounds.size.x, p.pieceMesh.bounds.size.y);
					p.panelScale = new Vector3(0.84f / maxSize, 0.84f / maxSize, 1);
					p.tr.localScale = p.panelScale;
					p.shadow.renderer.enabled = false;
					pieces.Add(p);
					GKTween.Stop("move-z-" + p.index);
				}
			}

			// Shuffles with Fisher-Yates: each piece swaps with a random one at or before it.
			for (int i = pieces.Count - 1; i > 0; i --) { int k = Random.Range(0, i + 1); Piece u = pieces[i]; pieces[i] = pieces[k]; pieces[k] = u; }

			// Releases any touch holding a piece, since that piece may now be on the tray.
			foreach (JigsawTouchManager.JigsawTouchInfo t in jigsaw.touchManager.jigsawTouches) {
				if (t.active && t.piece != null) {
					t.active = false;
					t.piece.position.z = 0;
					t.piece = null;
				}
			}

			UpdatePiecesPositions();
			
			OpenPanel();

		}).Tags("jigsaw-game").Start();
	}

	/// <summary>
	/// Re-slots the pieces and slides the tray to its open spot, turning touches back on when the
	/// slide ends.
	/// </summary>
	public void OpenPanel() {
		AdjustPieces();
		GKSounds.PlaySound ("panel-open");
		if (panelType == Jigsaw.PanelType.Horizontal) {
			GKTweenExtension.Move(panel, 0.25f, 0).ToX(bounds.xMax).OnUpdate(UpdateClipping).OnComplete(GKTouchManager.EnableAllTouches).Tags("jigsaw-game").Start();
			GKTweenExtension.Rotate(arrowButton, 0.25f, 0).ToZ(0).Start();
		}
		else {
			GKTweenExtension.Move(panel, 0.25f, 0).ToY(bounds.yMin).OnUpdate(UpdateClipping).OnComplete(GKTouchManager.EnableAllTouches).Tags("jigsaw-game").Start();
			GKTweenExtension.Rotate(arrowButton, 0.25f, 0).ToZ(270).Start();
		}
	}
	
	/// <summary>
	/// Slides back to the closed spot; Finish then moves the pieces off the tray.
	/// </summary>
	public void Close() {
		if (!isActive) return;
		isActive = false;
		System.Action onComplete = Finish;
		if (panelType == Jigsaw.PanelType.Horizontal) {
			GKTweenExtension.Move(panel, 0.25f, 0).ToX(bounds.xMin).OnUpdate(UpdateClipping).OnComplete(onComplete).Tags("jigsaw-game").Start();
			GKTweenExtension.Rotate(arrowButton, 0.25f, 0).ToZ(180).Start();
		}
		else {
			GKTweenExtension.Move(panel, 0.25f, 0).ToY(bounds.yMax).OnUpdate(UpdateClipping).OnComplete(onComplete).Tags("jigsaw-game").Start();
			GKTweenExtension.Rotate(arrowButton, 0.25f, 0).ToZ(90).Start();
		}
	}

	/// <summary>
	/// Showing activates non-edge pieces first so they can grow back to panelScale. Hiding shrinks
	/// them to zero, re-slots only edge pieces, and deactivates the rest after the 0.2 s shrink.
	/// </summary>
	public void ToggleEdges(bool show) {
		if (show) pieces.ForEach(delegate(Piece p) {
			if (!p.isEdge) p.gameObject.SetActive(true);
		});

		foreach (Piece p in pieces) {
			if (!p.isEdge) GKTweenExtension.Scale(p, 0.2f, 0).To(show ? p.panelScale : new Vector3(0, 0, 1)).Tags("jigsaw-game").Start();
		}
		
		AdjustPieces(!show);

		if (!show) {
			GKTweenExtension.Delay(this, 0.2f, delegate() {
				pieces.ForEach(delegate(Piece p) {
					if (!p.isEdge) p.gameObject.SetActive(false);
				});
			}).Start();
		}
	}

	/// <summary>
	/// Returns each listed piece to the board at its stored position and angle at full scale,
	/// empties the list, restores the zoom saved by Open, and turns touches back on 0.25 s later.
	/// </summary>
	void Finish() {
		GKTouchManager.DisableAllTouches();
		jigsaw.touchManager.zoomPanEnabled = true;
		
		foreach (Piece p in pieces) {
			p.tr.parent = jigsaw.board;
			p.tr.localPosition = p.position;
			p.tr.localEulerAngles = new Vector3(0, 0, p.angle);
			p.tr.localScale = Vector3.one;
			p.collider.enabled = true;
			p.onPanel = false;
		}

		pieces.Clear();
		
		jigsaw.UpdateBounds();

		jigsaw.touchManager.UpdateKinematics(savedZoom.x);
		
		jigsaw.SortPieces();
		
		GKTweenExtension.Delay(this, 0.25f, GKTouchManager.EnableAllTouches).Start();
	}
}
