/*
 * Runs the in-game HUD: the buttons for picking a new game, pause and resume, the sliding helpers
 * panel with its toggle buttons, and a vertical zoom slider. Awake wires every tap and toggle
 * handler once, and Enter resets the controls from GamePrefs each time a game starts. Most
 * handlers turn off all touches with GKTouchManager while a tween runs and turn them back on when
 * it completes. A delayed auto-hide of the helpers panel is shared through the tween tag
 * "hide-helpers-delay", so any new hide request or show cancels the one still pending.
 */
using UnityEngine;

public class GameUI : MonoBehaviour {

	public GameWindow gameWindow;

	public Jigsaw jigsaw;
	public JigsawTimer timer;
	public MusicPlayer musicPlayer;
	
	public GKBase pauseButton;
	public GKBase playButton;
	public GKBase helpersButton;
	public GKBase newGameUI;
	public GKBase nextShapeButton;
	public GKBase nextImageButton;
	public GKBase startGameButton;
	public GKBase cameraButton;
	public GKBase exitNewButton;
	public GKText newGamePiecesCount;
	public Transform newGameBottomSide;
	public Transform newGameTopSide;
	public Transform newGameRightSide;
	public GKBase pauseMenu;
	public GKBase infoButton;
	public GKBase menuButton;
	public GKBase restartButton;
	public GKBase removeButton;
	public GKButton soundButton;
	public GKButton lockButton;

	public JigsawPanel verticalPanel;
	public JigsawPanel horizontalPanel;

	public GKBase helper;
	public GKButton autorotateButton;
	public GKButton autorotateAllButton;
	public GKButton edgesButton;
	public GKButton magnetButton;
	public GKButton maskButton;
	public GKButton previewButton;
	public GKButton mysteryButton;

	public GKBase abandon;
	
	public GKBase zoomRuller;
	public GKBase zoomControl;

	/// <summary>
	/// Set through gameWindow.CreateFade(ref fade, ...) on each pause tap. Resuming only fades it
	/// to zero opacity, and Exit destroys its GameObject if it was ever set.
	/// </summary>
	private GKObject fade;
	
	/// <summary>
	/// Slides the helpers panel to Y 0 (shown) or -2*scale (hidden), plus 0.2*scale when the status
	/// bar is visible, so with scale 1 and a status bar a show ends at Y 0.2. After a show
	/// completes, the panel is hidden again in 10 s. The timer's visibility follows the value.
	/// </summary>
	public bool isHelpersActive {
		set {
			// Cancels an auto-hide that is already pending, so it cannot close the panel this call
			// is opening.
			GKTween.Stop("hide-helpers-delay");

			helper.Move(0.25f, 0f)
				.ToY((value ? 0f : -2f*Main.scale) + (Main.statusBarVisible ? 0.2f*Main.scale : 0f))
				.OnComplete (
					() => {
					if (value) HideHelpers(10f);
				}
				).Start();

			jigsaw.timer.isVisible = value;
		}
	}
	
	void Awake() {
		cameraButton.gameObject.SetActive(false);
		// The new-game buttons act only while jigsaw.touchManager.locked is true. Otherwise the
		// tap returns and does nothing.
		nextShapeButton.onTap += (a,b,c) => {
			if (!jigsaw.touchManager.locked)
				return;

			gameWindow.NextShape();
		};
		nextImageButton.onTap += (a,b,c) => {
			if (!jigsaw.touchManager.locked)
				return;

			gameWindow.NextImage();
		};
		
		if (cameraButton != null) {
			// The photo handler is attached only on iOS and Android. On every other platform the
			// button is deactivated.
			if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android) {
				cameraButton.onTap += (a,b,c) => {
					if (!jigsaw.touchManager.locked)
						return;

					gameWindow.MyPhoto();
				};
			} else {
				cameraButton.gameObject.SetActive(false);
			}
		}
		
		startGameButton.onTap += (a,b,c) => {
			if (!jigsaw.touchManager.locked)
				return;

			gameWindow.PlayButtonPressed();
		};
		
		if (exitNewButton != null) exitNewButton.onTap += (a,b,c) => {
			gameWindow.ExitGame(false);
		};
		
		// Reverses the pause tap. The pause and helpers buttons fade back in, and the menu,
		// restart, sound and remove buttons fade out. Touches stay off until the pause button's
		// 0.4 s fade completes.
		System.Action unPause = () => {
			GKTouchManager.DisableAllTouches();
			playButton.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			pauseButton.OpacityTo (1f, 0.4f, 0f).Activate.IncludeChildren.OnComplete(() => GKTouchManager.EnableAllTouches()).Start();
			fade.OpacityTo (0f, 0.5f, 0f).Activate.Start();
			jigsaw.paused = false;
			menuButton.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			restartButton.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			soundButton.button.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			helpersButton.OpacityTo (1f, 0.4f, 0f).Activate.Start();
			removeButton.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			musicPlayer.Hide();
		};
		
		// Each pause requests and shows a fullscreen ad before dimming the board with a
		// half-transparent black fade. Tapping that fade resumes the game, just as the play button
		// does.
		pauseButton.onTap += (a,b,c) => {
			AdsPlugins.LoadFullscreen("game_pause");
			AdsPlugins.ShowFullscreen();
			
			GKTouchManager.DisableAllTouches();
			pauseButton.OpacityTo (0f, 0.4f, 0f).Activate.IncludeChildren.Start();
			playButton.OpacityTo (1f, 0.4f, 0f).Activate.IncludeChildren.OnComplete(() => GKTouchManager.EnableAllTouches()).Start();
			gameWindow.CreateFade(ref fade, -2.5f, new Color32(0, 0, 0, 127))
				.OpacityTo (1f, 0.5f, 0f).From(0f)
					.Activate.Start();
			fade.onTap += (e,f,g) => {
				unPause();
			};
			jigsaw.paused = true;
			menuButton.OpacityTo (1f, 0.4f, 0f).From(0f).Activate.IncludeChildren.Start();
			restartButton.OpacityTo (1f, 0.4f, 0f).From(0f).Activate.IncludeChildren.Start();
			// State 1 means muted. The toggle is read from GKSounds.globalMute before it is shown,
			// so it matches the current mute setting.
			soundButton.toggleCurrentState = GKSounds.globalMute ? 1 : 0;
			soundButton.button.OpacityTo (1f, 0.4f, 0f).From(0f).Activate.IncludeChildren.Start();
			helpersButton.OpacityTo (0f, 0.4f, 0f).IncludeChildren.Activate.Start();
			removeButton.OpacityTo (1f, 0.4f, 0f).From(0f).Activate.IncludeChildren.Start();
			pauseMenu.gameObject.SetActive(true);
			musicPlayer.Show();
		};
		
		playButton.onTap += (a,b,c) => {
			unPause();
		};
		
		soundButton.onTap += () => {
			GKSounds.globalMute = !GKSounds.globalMute;
		};
		
		menuButton.onTap += (a,b,c) => {
			gameWindow.ExitGame(false);
		};
		
		// The menu button on the end-of-game screen leaves the game the same way the pause menu
		// button does.
		gameWindow.gameEnd.menuButton.onTap += (a,b,c) => {
			gameWindow.ExitGame(false);
		};
		
		restartButton.onTap += (a,b,c) => {
			gameWindow.Restart();
		};
		
		helpersButton.onTap += (a,b,c) => {
			// The panel counts as down while its Y is below half of helpersPanelHidePosition, and
			// a tap moves it to the other end. If that position were -2, a panel at Y -2 is down,
			// so it rises to 0 (plus the status-bar offset), shows the timer and is hidden again
			// in 5 s.
			var down = helper.transform.localPosition.y < ResolutionSpecificParams.helpersPanelHidePosition/2f;
			helper.Move(0.25f, 0f)
				.ToY((down ? 0f : ResolutionSpecificParams.helpersPanelHidePosition) + (Main.statusBarVisible ? 0.2f*Main.scale : 0f)).Start();
			if (down)
				HideHelpers(5f);

			jigsaw.timer.isVisible = down;
		};
		
		removeButton.onTap += (a,b,c) => {
			GKTouchManager.DisableAllTouches();
			// The abandon panel starts at double scale and zero opacity. Over 0.25 s it shrinks to
			// normal size and fades in, with touches off until the fade completes.
			abandon.transform.localScale = new Vector3(2f,2f,1f);
			abandon.UpdateOpacityRecursively(0f);
			abandon.Scale (0.25f, 0f).To(1f,1f).Start();
			abandon.OpacityTo(1f, 0.25f, 0f).Activate.IncludeChildren.OnComplete (
				() => GKTouchManager.EnableAllTouches()
			).Start();
			HideHelpers(5f);
		};
		
		infoButton.onTap += (a,b,c) => {
			if (GameWindow.infoText != null) {
				GKSounds.PlaySound("info shown", 0f);
				GameMisc.ShowInfotext(GameWindow.infoText);
			}
			HideHelpers(5f);
		};
		
		// Saves the toggle whenever pieces exist but acts only on state 1, which also records
		// AutoRotateAll in the used-helpers bit mask. Placed pieces and pieces already at angle 0
		// are skipped. Each remaining piece turns to 360 if its angle is 180 or more, otherwise to
		// 0.
		autorotateAllButton.onStateChange += (state) => {
			if (jigsaw.pieces == null)
				return;

			GamePrefs.autorotateAllHelper = state == 1;
			if (state != 1)
				return;
			
			Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.AutoRotateAll;
			
			GKTouchManager.DisableAllTouches();
			
			var delay = 0f;
			var lastSoundDelay = -1f;
			foreach (var p in jigsaw.pieces) {
				if (p.placed || p.angle == 0f)
					continue;

				if (p.onPanel) {
					// Stopping the piece's earlier tweens by tag keeps two rotations of the same
					// piece from running at once.
					GKTween.Stop ("rotate-" + p.mainPiece.index);
					GKTween.Value(0.2f, delay)
						.From(p.angle)
						.To(p.angle >= 180f ? 360 : 0)
						.Tags("jigsaw-game", "rotate-" + p.mainPiece.index)
						.OnUpdate(p.SetAngle)
						.Start();
				} else {
					GKTween.Stop ("rotate-" + p.mainPiece.index, "move-z-" + p.mainPiece.index);

					p.connectedPieces.ForEach (
						pc =>
							Jigsaw.instance.sortedPieces.Remove(pc)
					);

					// A board piece is lifted to z -0.5 in 0.05 s and turned in 0.2 s. Starting
					// 0.25 s after its delay, it drops back to its old z over 0.201 s.
					var oldZ = p.position.z;
					GKTween.Value(0.05f, delay)
						.From(p.position.z)
						.To(-0.5f)
						.Tags("jigsaw-game", "move-z-" + p.mainPiece.index)
						.OnUpdate(p.SetZ)
						.Start();
					GKTween.Value(0.2f, delay + 0.05f)
						.From(p.angle)
						.To(p.angle >= 180f ? 360 : 0)
						.Tags("jigsaw-game", "rotate-" + p.mainPiece.index)
						.OnUpdate(p.SetAngle)
						.Start();
					var t = GKTween.Value(0.201f, delay + 0.25f)
						.From(-0.5f)
						.To(oldZ)
						.Tags("jigsaw-game", "move-z-" + p.mainPiece.index)
						.OnUpdate(p.SetZ);
					// At most one fall sound is played per 0.05 s of stagger. With 100 board
					// pieces the step is 0.02 s, so sounds play at delays 0, 0.06, 0.12 and so on,
					// about every third piece.
					if (delay - lastSoundDelay > 0.05f) {
						lastSoundDelay = delay;
						t.OnComplete( () => {
							GKSounds.PlayClip(Jigsaw.instance.fallSounds, 0f);
						});
					}
					t.Start();
					
					// Only board pieces advance the stagger, which spreads them over about 2 s in
					// total. Panel pieces share whatever the current delay is.
					delay += 2f / jigsaw.pieces.Length;
				}
			}
			
			// Touches stay disabled until the last fall sound's drop has ended (0.451 s after its
			// delay). If no sound was scheduled past delay 0, they are re-enabled at once, not waiting
			// for the tweens.
			if (lastSoundDelay > 0f) {
				this.Delay(lastSoundDelay + 0.451f, () => {
					GKTouchManager.EnableAllTouches();
				}).Start();
			} else {
				GKTouchManager.EnableAllTouches();
			}
		};
		
		autorotateButton.onStateChange += (state) => {
			if (jigsaw.pieces == null)
				return;

			GamePrefs.autorotateHelper = state == 1;
			jigsaw.autorotate = state == 1;
			HideHelpers(5f);
		};
		
		// Saves the toggle, then hides (state 1) or shows (state 0) every non-edge piece that is
		// not on the panel. An active panel gets the inverse flag through ToggleEdges.
		edgesButton.onStateChange += (state) => {
			if (jigsaw.pieces == null)
				return;
			
			GamePrefs.edgesHelper = state == 1;
			
			GKTouchManager.DisableAllTouches();

			if (jigsaw.panel != null && jigsaw.panel.isActive) {
				jigsaw.panel.ToggleEdges (state == 0);
			}

			var delay = 0f;
			foreach (var p in jigsaw.pieces) {
				if (!p.isEdge && !p.onPanel) {
					// The pre-increment makes the first piece start at 1/N s. The last piece
					// starts near 1 s, which is where the touch re-enable delay ends.
					HidePiece ((delay += 1f / jigsaw.pieces.Length), p, state);
				}
			}

			// Touches come back as the last piece's animation starts, about 0.4 s before that
			// animation ends.
			this.Delay ( delay, () => GKTouchManager.EnableAllTouches() ).Start();
			
			HideHelpers(5f);
		};
		
		// Preview and mystery are kept in the same toggle state. When mystery differs, it is set
		// to match before the preview setting is applied.
		previewButton.onStateChange += (state) => {
			if (mysteryButton.toggleCurrentState != state)
				mysteryButton.SetToggleState(state);

			GamePrefs.previewHelper = state == 1;
			jigsaw.previewImage = state == 1;
			HideHelpers(5f);
		};
		
		mysteryButton.onStateChange += (state) => {
			// When the two states already match, mystery applies the preview setting itself.
			// Otherwise it only copies its state onto the preview button.
			if (previewButton.toggleCurrentState != state) {
				previewButton.SetToggleState(state);
			} else {
				GamePrefs.previewHelper = state == 1;
				jigsaw.previewImage = state == 1;
				HideHelpers(5f);
			}
		};
		
		maskButton.onStateChange += (state) => {
			if (jigsaw.pieces == null)
				return;
			
			GamePrefs.maskHelper = state == 1;
			jigsaw.previewMask = state == 1;
			HideHelpers(5f);
		};
		
		// The magnet setting is saved and passed to the touch manager before the null check, so it
		// applies even when no pieces exist yet.
		magnetButton.onStateChange += (state) => {
			GamePrefs.magnetHelper = state == 1;
			jigsaw.touchManager.magnetEnabled = state == 1;
			if (jigsaw.pieces == null)
				return;
			
			foreach (var p in jigsaw.pieces)
				if (!p.onPanel && p.placed) {
					// With the magnet on (state 1), placed board pieces have their colliders
					// disabled. With it off, those colliders are enabled again.
					p.collider.enabled = state == 0;
				}
			
			HideHelpers(5f);
		};
		
		lockButton.onStateChange += (state) => {
			jigsaw.touchManager.zoomPanLocked = (state == 1);
			jigsaw.UpdateBounds();
			HideHelpers(5f);

			// While zoom and pan are locked, the zoom ruler fades out. Unlocking fades it back in.
			zoomRuller.OpacityTo(jigsaw.touchManager.zoomPanLocked ? 0 : 1, 0.4f).IncludeChildren.Activate.Start();
		};

		// These locals are captured by both slider handlers, so only the finger that went down
		// last moves the knob, measured from where the knob was at that moment.
		Vector3 zcInitialPos = Vector3.zero;
		int zcFingerId = -1;
		zoomControl.onFingerDown += (gk, fingerId, pos) => {
			zcFingerId = fingerId;
			zcInitialPos = zoomControl.transform.localPosition;
		};
		zoomControl.onDrag += (gk, fingerId, deltaPos) => {
			if (zcFingerId != fingerId) return;

			// The knob's Y is clamped to ±1.2*scale and scaled to 0..1, then mapped to a zoom of
			// t*0.6 + max(zoomLowLimit+0.025, 0.3). With scale 1, y 0 and zoomLowLimit 0.2, t is
			// 0.5 and the zoom is 0.6.
			var y = Mathf.Clamp(zcInitialPos.y + deltaPos.y, -1.2f*Main.scale, 1.2f*Main.scale);
			var zoomPos = (y+1.2f*Main.scale) / (2.4f*Main.scale);
			zoomControl.transform.localPosition = new Vector3(zcInitialPos.x, y, zcInitialPos.z);
			zoomPos = zoomPos * 0.6f + Mathf.Max(jigsaw.touchManager.zoomLowLimit + 0.025f, 0.3f);
			jigsaw.touchManager.zoom.SetTarget(new Vector2(zoomPos, zoomPos));
		};
	}

	/// <summary>
	/// Does the inverse of the drag mapping, placing the knob from the current zoom target and
	/// clamping it to the slider's range. With a target of 0.6 and a base of 0.3 the value is 0.5,
	/// so Y is 0.
	/// </summary>
	public void UpdateZoomControl() {
		float value = Mathf.Clamp01((jigsaw.touchManager.zoom.target.x - Mathf.Max(jigsaw.touchManager.zoomLowLimit + 0.025f, 0.3f)) / 0.6f);

		var vec = zoomControl.transform.localPosition;
		vec.y = value * 2.4f*Main.scale - 1.2f*Main.scale;
		zoomControl.transform.localPosition = vec;
	}
	
	/// <summary>
	/// State 1 pops an active piece to 1.2, shrinks it to 0 and deactivates it. State 0 reactivates
	/// an inactive piece at scale 0, grows it to 1.2 and settles it at 1. A piece already in the
	/// requested state is left as it is.
	/// </summary>
	public void HidePiece(float delay, Piece p, int state) {
		if (state == 1 && p.gameObject.activeSelf) {
			p.Scale(0.2f, delay).To(1.2f, 1.2f).Tags("jigsaw-puzzle").OnComplete(() => {
				p.Scale(0.2f, 0f).To(0f, 0f).Tags("jigsaw-puzzle").OnComplete( () => {
					p.gameObject.SetActive(false);
				}).Start();
			}).Start();
		} else if(state == 0 && !p.gameObject.activeSelf) {
			p.gameObject.SetActive(true);
			p.tr.localScale = new Vector3(0f,0f,1f);
			p.Scale(0.2f, delay).To(1.2f, 1.2f).Tags("jigsaw-puzzle")
			.OnComplete(
				p.Scale(0.2f, 0f).To(1f, 1f).Tags("jigsaw-puzzle")
			).Start();
		}
	}
	
	/// <summary>
	/// Sets every helper toggle from GamePrefs, but the zoom lock always starts off. Only the panel
	/// that matches jigsaw.panelType is activated and initialised, and no panel is used for any
	/// other type.
	/// </summary>
	public void Enter () {
		gameObject.SetActive(true);
		autorotateAllButton.SetToggleState(GamePrefs.autorotateAllHelper ? 1 : 0);
		autorotateButton.SetToggleState(GamePrefs.autorotateHelper ? 1 : 0);
		jigsaw.autorotate = GamePrefs.autorotateHelper;
		edgesButton.SetToggleState(GamePrefs.edgesHelper? 1 : 0);
		maskButton.SetToggleState(GamePrefs.maskHelper? 1 : 0);
		previewButton.SetToggleState(GamePrefs.previewHelper? 1 : 0);
		mysteryButton.SetToggleState(GamePrefs.previewHelper? 1 : 0);
		magnetButton.SetToggleState(GamePrefs.magnetHelper? 1 : 0);
		lockButton.SetToggleState(0);
		
		verticalPanel.gameObject.SetActive(jigsaw.panelType == Jigsaw.PanelType.Vertical);
		horizontalPanel.gameObject.SetActive(jigsaw.panelType == Jigsaw.PanelType.Horizontal);

		if (jigsaw.panelType == Jigsaw.PanelType.Vertical) {
			jigsaw.panel = verticalPanel;
		} else if (jigsaw.panelType == Jigsaw.PanelType.Horizontal) {
			jigsaw.panel = horizontalPanel;
		} else {
			jigsaw.panel = null;
		}
		
		if (jigsaw.panel != null) {
			jigsaw.panel.Init();
		}
		
		pauseMenu.gameObject.SetActive(false);
		playButton.gameObject.SetActive(false);
		infoButton.gameObject.SetActive(false);
		pauseButton.gameObject.SetActive(false);
		pauseMenu.UpdateOpacityRecursively(0f);
		pauseButton.opacity = 1f;
		zoomRuller.gameObject.SetActive(false);

		helpersButton.opacity = 1f;
		helpersButton.gameObject.SetActive(false);
		
		// The whole HUD moves down 0.2*scale when the status bar is visible. This is the same
		// offset the helper-panel targets add.
		transform.localPosition = new Vector3(0f, Main.statusBarVisible ? -0.2f*Main.scale : 0f, -0.55f);
		
		infoButton.gameObject.SetActive(GameWindow.infoText != null);
		
		helper.gameObject.SetActive(true);
		// The helpers panel starts hidden at -2*scale. That value matches the hidden position of
		// isHelpersActive.
		helper.transform.localPosition = new Vector3(0f, -2f*Main.scale, 1f);
		
		abandon.gameObject.SetActive(false);
		
		musicPlayer.Init();
	}
	
	/// <summary>
	/// Hides the music player and destroys the fade, if one was created during this game.
	/// </summary>
	public void Exit () {
		musicPlayer.Hide();
		if (fade != null)
			Destroy(fade.gameObject);
	}
	
	public void ShowButtons() {
		pauseButton.OpacityTo(1f, 0.4f).Activate.Start();
		zoomRuller.OpacityTo(1f, 0.4f).IncludeChildren.Activate.Start();
		helpersButton.OpacityTo(1f, 0.4f).Activate.Start();
	}
	
	public void HideButtons() {
		pauseButton.OpacityTo(0f, 0.4f).IncludeChildren.Activate.Start();
		zoomRuller.OpacityTo(0f, 0.4f).IncludeChildren.Activate.Start();
		helpersButton.OpacityTo(0f, 0.4f).IncludeChildren.Activate.Start();
	}
	
	/// <summary>
	/// First cancels any pending auto-hide. forceHelpersHide slides the panel down at once but
	/// leaves the timer as it is. A delay of 0 hides both the panel and the timer at once; any
	/// other delay schedules that under the "hide-helpers-delay" tag.
	/// </summary>
	public void HideHelpers(float delay = 0, bool forceHelpersHide = false) {
		System.Action hideHelpers = () => {
			// The panel moves only when it is above half of helpersPanelHidePosition, so a panel
			// that is already down is not animated again.
			if (helper.transform.localPosition.y > ResolutionSpecificParams.helpersPanelHidePosition/2f) {
				helper.Move(0.25f, 0f)
					.ToY(ResolutionSpecificParams.helpersPanelHidePosition + (Main.statusBarVisible ? 0.2f*Main.scale : 0f)).Start();
			}
		};
		
		System.Action hideHelpersAndTimer = () => {
			hideHelpers();
			jigsaw.timer.isVisible = false;
		};
		
		GKTween.Stop ("hide-helpers-delay");

		if (forceHelpersHide)
			hideHelpers();
		
		if (delay == 0)
			hideHelpersAndTimer();
		else 
			this.Delay(delay, hideHelpersAndTimer).Tags("jigsaw-game", "hide-helpers-delay").Start();
	}
}
