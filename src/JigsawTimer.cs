/*
 * Counts play time while a jigsaw game is running and shows it as mm:ss beside placed/total
 * pieces; the timer bar slides in or out through isVisible and fades through isTransparent.
 */
using UnityEngine;

public class JigsawTimer: MonoBehaviour {
	public GKBase timer;
	public GKText text;
	public GKText piecesText;
	
	public float time = 0;
	public float startTime;
	
	int prevTime;
	bool _isActive, _isVisible;

	int _piecesLeft = -1;

	public bool isActive {
		get { return _isActive; }
		// isVisible is set both before and after the flag. When deactivating, the first call still
		// sees the timer active and tweens it away; when activating, only the second call runs.
		set {
			if (_isActive == value) return;
			
			isVisible = value;
			_isActive = value;
			isVisible = value;
			gameObject.SetActive(value);
		}
	}
	
	public bool isVisible {
		get { return _isVisible; }
		set {
			if (_isVisible == value || !_isActive) return;
			
			_isVisible = value;
			GKTweenExtension.Move(timer, 0.25f, 0).ToY(_isVisible ? 0 : ResolutionSpecificParams.jigsawTimerHidePosition).Start();
		}
	}

	public bool isTransparent {
		set {
			GKTweenExtension.OpacityTo(timer, value ? 0 : 1, value ? 0.25f : 0.5f, 0).IncludeChildren.Start();
		}
	}

	public int piecesLeft {
		get { return _piecesLeft; }
		set {
			if (_piecesLeft == value) return;
			_piecesLeft = value;
			// Shows placed over total and shrinks longer text: 500 pieces with 120 left gives
			// "380/500", 7 characters, scale 0.6, while "12/48" gives 0.75.
			piecesText.text = (Jigsaw.instance.pieces.Length - _piecesLeft) + "/" + Jigsaw.instance.pieces.Length;
			float scale = 1;
			if (piecesText.text.Length >= 6) scale = 0.6f;
			else if (piecesText.text.Length >= 5) scale = 0.75f;
			piecesText.transform.localScale = new Vector3(scale, scale, 1);
		}
	}
	
	void Update() {
		if (Jigsaw.instance == null || !Jigsaw.instance.gameObject.activeSelf || Jigsaw.instance.paused || Jigsaw.instance.finished || Jigsaw.instance.mask == null || Jigsaw.instance.touchManager.locked) return;
		
		// The text changes only on whole seconds: 125.7 s reads as 02:05.
		var currTime = (int)(time += Time.deltaTime);
		
		if (prevTime != currTime) {
			prevTime = currTime;
			var minutes = currTime / 60;
			var seconds = currTime % 60;
			text.text = string.Format("{0:00}:{1:00}", minutes, seconds);
		}
	}
	
	public void Init(float time = 0) {
		this.time = time;
		// -1 makes the first Update write the time.
		prevTime = -1;
		
		// Clearing the flags lets the isActive setter run in full, which shows the bar; isVisible
		// = false then tweens it back to its hidden spot.
		_isActive = false;
		_isVisible = false;
		
		timer.transform.localPosition = new Vector3(0, 2);
		gameObject.SetActive(false);

		text.text = "0 sec";
		piecesText.text = string.Empty;
		_piecesLeft = -1;

		isActive = true;
		isVisible = false;
	}
}
