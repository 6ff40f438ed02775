/*
 * Each Show hides every tip, activates the current one and advances, wrapping to the first.
 */
using UnityEngine;

public class GameTips : MonoBehaviour {
	public GKBase[] tips;
	
	private int index = 0;
	
	public void Show() {
		
		foreach (var t in tips) {
			t.gameObject.SetActive(false);
		}
		
		tips[index].gameObject.SetActive(true);
		
		index++;
		if (index >= tips.Length) index = 0;
	}

}
