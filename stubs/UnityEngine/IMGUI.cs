// Stand-in for the Unity engine: the driver of the immediate-mode GUI. Every queued input event
// (a mouse down, a key, each typed character) runs all OnGUI once as Event.current, then a
// Repaint pass runs them again and records what is drawn for ScreenLines.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine {

public static class IMGUI {
	static readonly Queue<Event> queue = new Queue<Event>();
	static string[] shown = new string[0];
	static List<string> lines;
	internal static string indent = "";

	internal static void Frame(Action callAllOnGUI) {
		for (;;) {
			Event e;
			lock (queue) {
				if (queue.Count == 0) break;
				e = queue.Dequeue();
			}
			// A press takes the keyboard focus away unless it lands on a text field.
			if (e.isMouse) GUI.focus = null;
			Pass(e, callAllOnGUI);
		}
		lines = new List<string>();
		Pass(new Event { type = EventType.Repaint }, callAllOnGUI);
		shown = lines.ToArray();
		lines = null;
	}
	static void Pass(Event e, Action callAllOnGUI) {
		Event.current = e;
		GUI.skin = null;
		GUI.color = Color.white;
		GUI.nextName = null;
		GUI.ids = 0;
		GUILayout.Area(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
		callAllOnGUI();
		Event.current = null;
	}
	static void Queue(Event e) { lock (queue) queue.Enqueue(e); }
	// Touches come in screen pixels from the bottom left; the GUI counts y from the top.
	internal static void QueueMouseDown(Vector2 screenPos) { Queue(new Event { type = EventType.MouseDown, clickCount = 1, mousePosition = new Vector2(screenPos.x, Screen.height - screenPos.y) }); }
	internal static void QueueKey(KeyCode key) { Queue(new Event { type = EventType.KeyDown, keyCode = key }); }
	internal static void QueueText(string text) { foreach (var c in text) Queue(new Event { type = EventType.KeyDown, character = c }); }

	// Records a drawn control not clipped away by its window: kind, rect as x,y from the bottom
	// left (where a tap hits it) and size, opacity, then its text without rich-text tags, a line each.
	internal static void Show(string kind, Rect r, string text) {
		var c = GUILayout.clip;
		if (lines == null || r.xMax <= c.x || r.x >= c.xMax || r.yMax <= c.y || r.y >= c.yMax) return;
		lines.Add(string.Format("{0}{1} {2:0},{3:0} {4:0}x{5:0} {6:0.##}", indent, kind, r.x, Screen.height - r.yMax, r.width, r.height, GUI.color.a));
		foreach (var l in Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", "").Split('\n'))
			if (l.Length > 0) lines.Add(indent + "  " + l);
	}
	public static string[] ScreenLines() { return shown; }
}
}
