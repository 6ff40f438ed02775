// Stand-in for the Unity engine: Object (fake null, deferred Destroy, Instantiate by copying serialized fields), ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

public class Object {
	static int lastId;
	int id = System.Threading.Interlocked.Increment(ref lastId);
	string _name = "";
	internal bool destroyed;

	public string name {
		get { var c = this as Component; return c != null && (object)c.go != null ? c.go.name : _name; }
		set { var c = this as Component; if (c != null && (object)c.go != null) c.go.name = value; else _name = value; }
	}
	public int GetInstanceID() { return id; }
	public override int GetHashCode() { return id; }
	public override bool Equals(object o) { return o is Object x ? this == x : o == null && destroyed; }
	public override string ToString() { return name + " (" + GetType().FullName + ")"; }

	public static bool operator ==(Object a, Object b) {
		bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
		return an || bn ? an && bn : ReferenceEquals(a, b);
	}
	public static bool operator !=(Object a, Object b) { return !(a == b); }
	public static implicit operator bool(Object o) { return o != null; }

	public static void Destroy(Object obj, float t = 0) { if ((object)obj != null) EngineHost.QueueDestroy(obj, t); }
	// One scene is loaded for the whole run, so every object already survives.
	public static void DontDestroyOnLoad(Object target) { }

	public static Object[] FindObjectsOfType(Type type) {
		var r = new List<Object>();
		foreach (var go in EngineHost.objects) {
			if (go.destroyed || !go.activeInHierarchy) continue;
			if (type.IsInstanceOfType(go)) r.Add(go);
			else foreach (var c in go.components) if (type.IsInstanceOfType(c)) r.Add(c);
		}
		var a = Array.CreateInstance(type, r.Count);
		((ICollection)r).CopyTo(a, 0);
		return (Object[])a;
	}
	public static Object[] FindSceneObjectsOfType(Type type) { return FindObjectsOfType(type); }
	public static Object FindObjectOfType(Type type) { var a = FindObjectsOfType(type); return a.Length > 0 ? a[0] : null; }

	public static Object Instantiate(Object original) {
		var go = original as GameObject ?? (original as Component)?.go;
		if ((object)go == null) {
			// MemberwiseClone copies each field as it is, so an array, list or other reference
			// held by the original is shared with the copy. Unity's Instantiate of such an object
			// gives the copy its own serialized arrays and lists.
			var o = (Object)original.MemberwiseClone();
			o.id = System.Threading.Interlocked.Increment(ref lastId);
			o._name = original._name + "(Clone)";
			return o;
		}
		var map = new Dictionary<Object, Object>();
		var copy = CopyTree(go, map);
		copy.name = go.name + "(Clone)";
		// The copy has no parent and keeps the original's world pose.
		Transform ct = copy.transform, ot = go.transform;
		ct.position = ot.position; ct.rotation = ot.rotation; ct.localScale = ot.lossyScale;
		foreach (var kv in map)
			if (kv.Key is Component && !(kv.Key is Transform)) CopyFields(kv.Key, kv.Value, map);
		EngineHost.Walk(copy.transform);
		return map[original];
	}

	static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map) {
		var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
		g.activeSelf = src.activeSelf;
		map[src] = g;
		Transform s = src.transform, d = g.transform;
		map[s] = d;
		d.localPosition = s.localPosition; d.localRotation = s.localRotation; d.localScale = s.localScale;
		foreach (var c in src.components) {
			if (c is Transform) continue;
			var n = (Component)Activator.CreateInstance(c.GetType(), true);
			if (c is Behaviour b) ((Behaviour)n).en = b.en;
			g.Attach(n);
			map[c] = n;
		}
		foreach (var ch in s.children) CopyTree(ch.gameObject, map).transform.SetParent(d, false);
		return g;
	}

	// Unity copies serialized fields (public or [SerializeField], not [NonSerialized]); null strings, arrays,
	// lists and [Serializable] class values come out empty, not null. The engine's own components keep all
	// their fields. References into the copied tree point to the copies.
	static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0) {
		for (var t = src.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType) {
			bool engine = t.Assembly == typeof(Object).Assembly;
			foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				if (!engine && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || !Serialized(f.FieldType))) continue;
				f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, engine, depth));
			}
		}
	}

	static bool Serialized(Type t) {
		if (t.IsArray) return Serialized(t.GetElementType());
		if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]);
		return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
			|| t.IsValueType && t.Assembly == typeof(Object).Assembly
			|| t.IsSerializable && t.Assembly != typeof(string).Assembly && !typeof(Delegate).IsAssignableFrom(t);
	}

	static object CopyValue(object v, Type t, Dictionary<Object, Object> map, bool shallow, int depth) {
		if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
		if (!shallow && v == null && !typeof(Object).IsAssignableFrom(t) && depth < 7)
			v = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t, true);
		if (v is Array a) {
			var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
			for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), r.GetType().GetElementType(), map, shallow, depth + 1), i);
			return r;
		}
		if (shallow || v == null || v is string || v.GetType().IsValueType) return v;
		if (v is IList l) {
			var r = (IList)Activator.CreateInstance(v.GetType());
			foreach (var x in l) r.Add(CopyValue(x, v.GetType().GetGenericArguments()[0], map, false, depth + 1));
			return r;
		}
		var n = Activator.CreateInstance(v.GetType(), true);
		CopyFields(v, n, map, depth + 1);
		return n;
	}
}

public class ScriptableObject : Object {
	public static ScriptableObject CreateInstance(Type type) {
		var s = (ScriptableObject)Activator.CreateInstance(type, true);
		EngineHost.Call(s, "Awake");
		EngineHost.Call(s, "OnEnable");
		return s;
	}
	public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
}

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute {
	public Type m_Type0;
	public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}
}
