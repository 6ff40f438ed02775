// Stand-in for the Unity engine: GameObject (components, activation, Find, SendMessage).
using System;
using System.Collections.Generic;

namespace UnityEngine {

public sealed class GameObject : Object {
	internal readonly List<Component> components = new List<Component>();
	public int layer;
	public string tag = "Untagged";
	public Transform transform { get; private set; }
	public bool activeSelf { get; internal set; } = true;

	public GameObject(string name) {
		this.name = name;
		Attach(transform = new Transform());
		EngineHost.objects.Add(this);
	}

	internal void Attach(Component c) { c.go = this; components.Add(c); }

	public bool activeInHierarchy { get { var p = transform.parent; return activeSelf && ((object)p == null || p.gameObject.activeInHierarchy); } }
	public void SetActive(bool value) {
		if (activeSelf == value) return;
		bool was = activeInHierarchy;
		activeSelf = value;
		if (was != activeInHierarchy) EngineHost.Walk(transform);
	}

	public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
	public Component AddComponent(Type type) {
		// Only the first type named by each RequireComponent is added here; Unity also adds the
		// second and third types the attribute can name.
		foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
			if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
		var c = (Component)Activator.CreateInstance(type, true);
		Attach(c);
		c.OnAdded();
		if (c is MonoBehaviour b) EngineHost.Sync(b);
		return c;
	}

	public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
	public Component GetComponent(Type type) {
		foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
		return null;
	}
	public T GetComponentInChildren<T>() where T : Component { var a = GetComponentsInChildren<T>(); return a.Length > 0 ? a[0] : null; }
	// Only components on active objects, as Unity's default.
	public T[] GetComponentsInChildren<T>() where T : Component {
		var r = new List<T>();
		Collect(transform, r);
		return r.ToArray();
	}
	static void Collect<T>(Transform t, List<T> r) where T : Component {
		if (!t.gameObject.activeInHierarchy) return;
		foreach (var c in t.gameObject.components) if (c is T x) r.Add(x);
		foreach (var ch in t.children) Collect(ch, r);
	}

	public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
		bool found = false;
		if (activeInHierarchy)
			foreach (var c in components.ToArray())
				if (c is MonoBehaviour && EngineHost.Method(c.GetType(), methodName) != null) { found = true; EngineHost.Call(c, methodName, value); }
		if (!found && options == SendMessageOptions.RequireReceiver)
			Debug.LogError("SendMessage " + methodName + " has no receiver!");
	}

	// A name with '/' is a path; a leading '/' starts at a root. Only active objects are found.
	public static GameObject Find(string name) {
		bool rooted = name.StartsWith("/");
		var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
		foreach (var go in EngineHost.objects.ToArray()) {
			if (go.destroyed || go.name != parts[0] || rooted && (object)go.transform.parent != null) continue;
			var t = parts.Length > 1 ? go.transform.Find(parts[1]) : go.transform;
			if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
		}
		return null;
	}
}
}
