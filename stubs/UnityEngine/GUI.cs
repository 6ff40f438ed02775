// Stand-in for the Unity engine: the immediate-mode GUI that OnGUI code calls. GUILayout places
// controls top to bottom (side by side in a horizontal group) inside the screen or a window; a
// mouse down hits the control under it; the focused text field takes typed characters.
using System;
using System.Collections.Generic;

namespace UnityEngine {

public enum EventType { MouseDown, KeyDown, Repaint, Used }

public sealed class Event {
	public static Event current { get; internal set; }
	public EventType type;
	public Vector2 mousePosition;
	public KeyCode keyCode;
	public char character;
	public int clickCount;
	public bool isMouse { get { return type == EventType.MouseDown; } }
	public void Use() { type = EventType.Used; }
}

public class GUIStyle {
	public float fixedHeight;
}

public class GUISkin : ScriptableObject {
	public GUIStyle box = new GUIStyle();
}

public class GUIContent {
	public string text = "";
}

public sealed class GUILayoutOption {
	internal float width;
	internal bool? expandWidth;
}

public static class GUI {
	public delegate void WindowFunction(int id);
	static readonly GUISkin defaultSkin = new GUISkin();
	static GUISkin _skin;
	public static GUISkin skin { get { return _skin ?? defaultSkin; } set { _skin = value; } }
	public static Color color;
	// The focused text field's name ("\0" and a number for an unnamed one); typing replaces all
	// of its text right after FocusControl.
	internal static string focus, nextName;
	internal static bool selectAll;
	internal static int ids;

	public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) {
		IMGUI.Show("Window", clientRect, content.text);
		IMGUI.indent = "  ";
		GUILayout.Area(clientRect, 6, 20);
		func(id);
		GUILayout.Area(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
		IMGUI.indent = "";
		return clientRect;
	}
	public static void SetNextControlName(string name) { nextName = name; }
	public static void FocusControl(string name) {
		focus = name;
		selectAll = true;
	}
	public static string GetNameOfFocusedControl() { return focus != null && focus.IndexOf('\0') < 0 ? focus : ""; }
}

public static class GUILayout {
	class Group { public bool horizontal; public float x, y, w, cx, cy, bottom; }
	const float Gap = 4, LineHeight = 20;
	static readonly Stack<Group> stack = new Stack<Group>();
	static Group g;
	internal static Rect clip;

	internal static void Area(Rect r, float pad, float top) {
		clip = r;
		stack.Clear();
		g = new Group { x = r.x + pad, cx = r.x + pad, y = r.y + top, cy = r.y + top, bottom = r.y + top, w = r.width - 2 * pad };
	}
	public static void BeginVertical(params GUILayoutOption[] options) { Begin(false); }
	public static void BeginHorizontal(params GUILayoutOption[] options) { Begin(true); }
	public static void EndVertical() { End(); }
	public static void EndHorizontal() { End(); }
	static void Begin(bool horizontal) {
		stack.Push(g);
		g = new Group { horizontal = horizontal, x = g.cx, cx = g.cx, y = g.cy, cy = g.cy, bottom = g.cy, w = g.x + g.w - g.cx };
	}
	static void End() {
		var c = g;
		g = stack.Pop();
		Place(c.horizontal ? c.cx - Gap - c.x : c.w, c.bottom - c.y);
	}
	static Rect Place(float w, float h) {
		var r = new Rect(g.cx, g.cy, w, h);
		if (g.horizontal) g.cx += w + Gap; else g.cy += h + Gap;
		g.bottom = Math.Max(g.bottom, r.yMax);
		return r;
	}
	// Width: a Width option, else the rest of the row when expanding (the default in a vertical
	// group), else about the text's; height: the style's fixed height, else a line per text line.
	static Rect Next(string text, float fixedHeight, GUILayoutOption[] options) {
		var ls = text.Split('\n');
		float content = 8, w;
		foreach (var l in ls) content = Math.Max(content, 8 + 8 * l.Length);
		w = g.horizontal ? content : -1;
		foreach (var o in options)
			if (o.width > 0) w = o.width;
			else if (o.expandWidth != null) w = o.expandWidth.Value ? -1 : content;
		return Place(w < 0 ? g.x + g.w - g.cx : w, fixedHeight > 0 ? fixedHeight : LineHeight * ls.Length);
	}
	static bool Hit(Rect r) {
		var e = Event.current;
		if (!e.isMouse || !clip.Contains(e.mousePosition) || !r.Contains(e.mousePosition)) return false;
		e.Use();
		return true;
	}

	public static GUILayoutOption Width(float width) { return new GUILayoutOption { width = width }; }
	public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption { expandWidth = expand }; }
	// Heights come from the style's fixed height or the text, so this changes nothing.
	public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }

	public static void Box(string text, params GUILayoutOption[] options) { IMGUI.Show("Box", Next(text, GUI.skin.box.fixedHeight, options), text); }
	public static void Label(string text, params GUILayoutOption[] options) { IMGUI.Show("Label", Next(text, 0, options), text); }
	public static bool Button(string text, params GUILayoutOption[] options) {
		var r = Next(text, 0, options);
		IMGUI.Show("Button", r, text);
		return Hit(r);
	}
	public static string TextField(string text, int maxLength, params GUILayoutOption[] options) {
		var e = Event.current;
		var key = GUI.nextName ?? "\0" + ++GUI.ids;
		GUI.nextName = null;
		var r = Next(text, 0, options);
		if (Hit(r)) {
			GUI.focus = key;
			GUI.selectAll = false;
		} else if (GUI.focus == key && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Backspace || e.character >= ' ')) {
			text = GUI.selectAll ? "" : text;
			text = e.keyCode == KeyCode.Backspace ? text.Substring(0, Math.Max(0, text.Length - 1)) : text.Length < maxLength ? text + e.character : text;
			GUI.selectAll = false;
			e.Use();
		}
		IMGUI.Show(GUI.focus == key ? "TextField (focused)" : "TextField", r, text);
		return text;
	}
}
}
