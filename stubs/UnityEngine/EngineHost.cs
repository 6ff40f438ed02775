// Stand-in for the Unity engine: the host side that runs frames (lifecycle messages, coroutines, destroys) for the player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

public static class EngineHost {
	internal static readonly List<GameObject> objects = new List<GameObject>();
	static readonly List<Coroutine> routines = new List<Coroutine>();
	static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
	static readonly Queue<Action> queue = new Queue<Action>();
	static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
	internal static int frame;

	public static bool QuitRequested { get; internal set; }

	public static void Start(int screenWidth, int screenHeight, string dataDir, string assetsDir, int seed) {
		Screen.width = screenWidth;
		Screen.height = screenHeight;
		Application.Init(dataDir, assetsDir);
		PlayerPrefs.Load(System.IO.Path.Combine(dataDir, "PlayerPrefs.txt"));
		Random.seed = seed;
		Time.Advance(0);
	}

	public static void Frame() {
		Action[] posted;
		lock (queue) { posted = queue.ToArray(); queue.Clear(); }
		foreach (var a in posted) Safe(a);
		Input.Update();
		objects.RemoveAll(o => o.destroyed);
		for (bool more = true; more; ) {
			more = false;
			foreach (var b in Behaviours())
				if (!b.started && Live(b)) {
					more = true;
					b.started = true;
					if (Call(b, "Start") is IEnumerator e) StartCoroutine(b, e);
				}
		}
		var bs = Behaviours().FindAll(b => b.started);
		// FixedUpdate is sent exactly once per frame here; Unity runs it on a fixed timestep, so a
		// frame may call it zero, one or several times.
		Send(bs, "FixedUpdate");
		Send(bs, "Update");
		Coroutines(false);
		Send(bs, "LateUpdate");
		Send(bs.FindAll(b => b.GetComponent<Camera>() is Camera c && c.enabled), "OnPreRender");
		IMGUI.Frame(() => Send(Behaviours(), "OnGUI"));
		Coroutines(true);
		for (bool more = true; more; ) {
			var due = destroys.FindAll(d => d.Value <= Time.time);
			destroys.RemoveAll(d => d.Value <= Time.time);
			foreach (var d in due) DestroyNow(d.Key);
			more = due.Count > 0;
		}
		Time.Advance(Time.deltaTime);
		frame++;
	}

	public static void TouchDown(int finger, Vector2 screenPos) {
		Input.Post(finger, TouchPhase.Began, screenPos);
		if (finger == 0) IMGUI.QueueMouseDown(screenPos);
	}
	public static void TouchMove(int finger, Vector2 p) { Input.Post(finger, TouchPhase.Moved, p); }
	public static void TouchUp(int finger, Vector2 p) { Input.Post(finger, TouchPhase.Ended, p); }
	public static void KeyPress(KeyCode key) { Input.PostKey(key); IMGUI.QueueKey(key); }
	public static void TypeText(string text) { IMGUI.QueueText(text); }
	public static void ApplicationPause(bool paused) {
		foreach (var b in Behaviours()) if (b.awoken) Call(b, "OnApplicationPause", paused);
		if (paused) PlayerPrefs.Save();
	}

	// Runs on the next frame, on the main thread (UnitySendMessage from other threads).
	internal static void Post(Action a) { lock (queue) queue.Enqueue(a); }

	static void Safe(Action a) {
		try { a(); } catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
	}

	static List<MonoBehaviour> Behaviours() {
		var r = new List<MonoBehaviour>();
		foreach (var go in objects)
			if (!go.destroyed && go.activeInHierarchy)
				foreach (var c in go.components) if (c is MonoBehaviour b) r.Add(b);
		return r;
	}
	static bool Live(MonoBehaviour b) { return !b.destroyed && b.en && b.go.activeInHierarchy; }
	static void Send(List<MonoBehaviour> bs, string m) { foreach (var b in bs) if (Live(b)) Call(b, m); }

	// Messages are found by name on the object's own classes, private ones too, and cached per type.
	internal static MethodInfo Method(Type type, string name) {
		var key = new KeyValuePair<Type, string>(type, name);
		MethodInfo m;
		lock (methods) {
			if (methods.TryGetValue(key, out m)) return m;
			for (var t = type; m == null && t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (var x in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (x.Name == name && x.GetParameters().Length <= 1) { m = x; break; }
			return methods[key] = m;
		}
	}
	internal static object Call(object target, string name, object arg = null) {
		var m = Method(target.GetType(), name);
		if (m == null) return null;
		object r = null;
		Safe(() => r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }));
		return r;
	}

	// Brings a behaviour's messages in line with its state: Awake once its object is active, then
	// OnEnable/OnDisable as enabled-and-active changes; coroutines stop when the object goes inactive.
	internal static void Sync(MonoBehaviour b) {
		bool act = !b.destroyed && b.go.activeInHierarchy;
		if (act && !b.awoken) {
			b.awoken = true;
			Call(b, "Awake");
			act = !b.destroyed && b.go.activeInHierarchy;
		}
		bool on = act && b.en;
		if (on != b.isOn) {
			b.isOn = on;
			Call(b, on ? "OnEnable" : "OnDisable");
		}
		if (!act) StopCoroutines(b);
	}
	internal static void Walk(Transform t) {
		foreach (var c in t.gameObject.components.ToArray()) if (c is MonoBehaviour b) Sync(b);
		foreach (var ch in t.children.ToArray()) Walk(ch);
	}

	internal static void QueueDestroy(Object o, float t) { destroys.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }
	internal static void DestroyNow(Object o) {
		if (o.destroyed) return;
		if (o is GameObject go) {
			foreach (var ch in go.transform.children.ToArray()) DestroyNow(ch.gameObject);
			foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
			var p = go.transform.parent;
			if ((object)p != null) p.children.Remove(go.transform);
			go.transform.destroyed = true;
		} else if (o is Transform) {
			Debug.LogError("Destroying the transform component is not allowed.");
			return;
		} else if (o is Component c) {
			if (c is MonoBehaviour b) {
				if (b.isOn) { b.isOn = false; Call(b, "OnDisable"); }
				if (b.awoken) Call(b, "OnDestroy");
				StopCoroutines(b);
			}
			c.go.components.Remove(c);
		}
		o.destroyed = true;
	}

	internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine) {
		if (!b.go.activeInHierarchy) {
			Debug.LogError("Coroutine couldn't be started because the game object '" + b.name + "' is inactive!");
			return null;
		}
		var c = new Coroutine { owner = b };
		c.stack.Push(routine);
		routines.Add(c);
		Step(c);
		return c;
	}
	internal static void StopCoroutines(MonoBehaviour b) {
		foreach (var c in routines) if (c.owner == b) c.done = true;
	}
	static void Coroutines(bool endOfFrame) {
		foreach (var c in routines.ToArray())
			if (!c.done && Ready(c, endOfFrame)) Step(c);
		routines.RemoveAll(c => c.done);
	}
	static bool Ready(Coroutine c, bool endOfFrame) {
		object w = c.wait;
		if (w is WaitForEndOfFrame) return endOfFrame;
		if (endOfFrame || c.waitFrame == frame) return false;
		if (w is WaitForSeconds) return Time.time >= c.until;
		if (w is Coroutine k) return k.done;
		if (w is AsyncOperation a) return a.isDone;
		if (w is WWW www) return www.isDone;
		return true;
	}
	// Runs the coroutine to its next real wait; a yielded IEnumerator runs nested at once.
	static void Step(Coroutine c) {
		while (c.stack.Count > 0) {
			var e = c.stack.Peek();
			bool more;
			// An exception ends the whole coroutine, nested parents included.
			try { more = e.MoveNext(); } catch (Exception x) { Debug.LogException(x); break; }
			if (!more) { c.stack.Pop(); continue; }
			if (e.Current is IEnumerator n) { c.stack.Push(n); continue; }
			c.wait = e.Current;
			c.waitFrame = frame;
			if (c.wait is WaitForSeconds s) c.until = Time.time + s.seconds;
			return;
		}
		c.done = true;
		// A coroutine waiting on this one goes on at once, as in Unity.
		foreach (var r in routines.ToArray()) if (r.wait == c && !r.done) Step(r);
	}

	internal static Type FindType(string name) {
		foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
			foreach (var t in a.GetTypes()) if (t.FullName == name || t.Name == name) return t;
		return null;
	}
}
}
