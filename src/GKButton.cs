/*
 * Wraps a GKObject and turns its finger events into button behaviour: a scale tween, a highlight
 * image, cycling toggle states, sounds and the button's own events. On the first enable it finds
 * the button and its child named "over" if none were assigned, then subscribes to their events
 * once. A finger down starts the press effects and schedules onFingerDown after downDelay. A
 * finger up or finger out reverses those effects and cancels the delayed call if it has not run
 * yet. In a choice group, a tapped button stays pressed while the others are reset, so it keeps
 * its highlight.
 */
using UnityEngine;
using System;

public class GKButton : MonoBehaviour {
public GKObject button;
	public GKObject buttonOver;
public enum Action {
	Nothing,
	ScaleUp,
	ScaleDown,
}
public Action action;
	
	public bool pressed;
	public bool hideDefaultOnTap;
	public bool fingerUpOnMove;
	public bool toggle;
	public GKObject[] toggleStates;
	public GKButton[] choiceButtons;
	public string downSound;
	public string upSound;
	public string tapSound;
	public int toggleCurrentState;
	
	/// <summary>
	/// Guards the event subscription so that repeated enables do not attach the handlers again,
	/// which would make every handler run several times.
	/// </summary>
	bool initialized;
	/// <summary>
	/// Set on finger down and cleared on finger up; because both onFingerUp and onFingerOut call
	/// OnFingerUp, this stops the release effects from running twice.
	/// </summary>
	bool down;
	
	public event System.Action onTap;
	public event System.Action onFingerDown;
	public event System.Action onFingerUp;
	public event Action<int> onStateChange;
	
	/// <summary>
	/// Seconds before onFingerDown listeners run; the delayed call is tagged "down-delay" and is
	/// cancelled on release, so releasing early means it never fires.
	/// </summary>
	[NonSerialized]
	public float downDelay;
	
	/// <summary>
	/// Shows only the object at index state by setting its alpha to 1 and all others to 0; if state
	/// is outside the array's range, every state object is hidden.
	/// </summary>
	public void SetToggleState(int state) {
		if (toggle && toggleStates.Length > 0) {
			toggleCurrentState = state;
			if (onStateChange != null) onStateChange(toggleCurrentState);
			for (int i=0; i<toggleStates.Length; ++i) {
				toggleStates[i].alpha = (i == toggleCurrentState) ? 1 : 0;
			}
		}
	}
	void OnEnable() {
		// The highlight is found automatically only when button is unassigned, and never for
		// toggle buttons, which use toggleStates instead.
		if (button == null) {
			button = gameObject.GetComponent<GKObject>();
			var over = transform.Find("over");
			if (!toggle && over != null) buttonOver = over.GetComponent<GKObject>();
		}
		if (buttonOver != null) {
			buttonOver.opacity = pressed ? 1 : 0;
			// When one object serves as both default and highlight, it is kept active and only its
			// opacity shows the pressed state.
			if (button != buttonOver)
				buttonOver.gameObject.SetActive(pressed);
		}
		if (toggle && toggleStates.Length > 0) {
			for (int i=0; i<toggleStates.Length; ++i) {
				toggleStates[i].alpha = (i == toggleCurrentState) ? 1 : 0;
			}
		}
		if (initialized) return;
		initialized = true;
		button.onFingerDown += OnFingerDown;
		button.onDrag += OnFingerDrag;
		button.onFingerUp += OnFingerUp;
		button.onFingerOut += OnFingerUp;
		button.onTap += OnTap;
	}
	void OnTap(GKBase self, int fingerId, int tapCount) {
		// Radio grouping: this button becomes pressed and every other member is faded back to its
		// unpressed look and unpressed.
		if (choiceButtons != null && choiceButtons.Length > 0) {
			pressed = true;
			foreach (var other in choiceButtons) {
				if (other != this) {
					if (other.button != other.buttonOver) {
						other.button.OpacityTo(1, 0.1f, 0).Start();
						other.buttonOver.OpacityTo(0, 0.1f, 0).Start();
					}
					else {
						other.buttonOver.OpacityTo(0, 0.1f, 0).Start();
					}
					other.pressed = false;
				}
			}
			buttonOver.OpacityTo(1, 0.1f, 0).Activate.Start();
		}
		if (!String.IsNullOrEmpty(tapSound))
			GKSounds.PlaySound(tapSound);
		if (onTap != null) onTap();
	}
	void OnFingerDown(GKBase self, int fingerId, Vector3 position) {
		if (action == Action.ScaleUp) {
			this.Scale(0.01f).To(1.2f, 1.2f).Start();
		} else if (action == Action.ScaleDown) {
			this.Scale(0.01f).To(0.9f, 0.9f).Start();
		}
		if (buttonOver != null) {
			if (hideDefaultOnTap && button != null)
				button.OpacityTo(0, 0.1f, 0).Start();
			buttonOver.OpacityTo(1, 0.01f, 0).Activate.Start();
		}
		if (toggle && toggleStates.Length > 0) {
			toggleStates[toggleCurrentState].AlphaTo(0, 0.25f, 0.12f).Start();
			// The state index cycles: with 3 states, index 2 becomes (2+1)%3 = 0. The old state
			// fades out after a 0.12 second delay while the new one fades in.
			toggleCurrentState = (toggleCurrentState+1) % toggleStates.Length;
			toggleStates[toggleCurrentState].AlphaTo(1, 0.25f, 0).Start();
			if (onStateChange != null) onStateChange(toggleCurrentState);
		}

		down = true;
		if (!String.IsNullOrEmpty(downSound)) GKSounds.PlaySound(downSound);
		if (onFingerDown != null)
			this.Delay(downDelay, onFingerDown).Target(this).Tags("down-delay").Start();
	}
	void OnFingerUp(GKBase self, int fingerId) {
		// A release without a matching finger down is ignored, and a pressed choice button keeps
		// its highlight.
		if (!down) return;
		if (action == Action.ScaleUp) {
			this.Scale(0.25f, 0.1f).To(1.0f, 1.0f).Start();
		} else if (action == Action.ScaleDown) {
			this.Scale(0.25f, 0.1f).To(1.0f, 1.0f).Start();
		}
		if (buttonOver != null && !pressed) {
			if (hideDefaultOnTap && button != null)
				button.OpacityTo(1, 0.5f, 0.1f).Start();
			var tween = buttonOver.OpacityTo(0, 0.5f, 0.1f);
			if (button != buttonOver)
				tween = tween.Activate;
			tween.Start();
		}
		if (!toggle && down && !String.IsNullOrEmpty(upSound)) {
			// Any pending up sound is stopped first, so several quick releases play only one
			// sound, 0.25 seconds after the last. Toggle buttons never play upSound.
			this.StopTween("mouse-up-sound");
			this.Delay(.25f, () => {
				GKSounds.PlaySound(upSound);
			}).Target(this).Tags("mouse-up-sound").Start();
		}
		
		down = false;

		if (onFingerDown != null) this.StopTween("down-delay");
		if (onFingerUp != null) onFingerUp();
	}
	void OnFingerDrag(GKBase self, int fingerId, Vector3 delta) {
		// The move is measured as |dx|+|dy| of one drag delta against an eighth of the dpi.
		// Example: at dpi 160 the threshold is 20, and a delta of (12,10) sums to 22, which
		// releases the button.
		if (fingerUpOnMove && down && (Mathf.Abs(delta.x) + Mathf.Abs(delta.y) > GKResolutionManager.dpi/8)) {
			OnFingerUp(self, fingerId);
		}
	}
}
