// Stand-in for the Unity engine: Transform, a hierarchy of local TRS values composed with real matrices.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {

public sealed class Transform : Component, IEnumerable {
	Vector3 lp, ls = Vector3.one;
	Quaternion lr = Quaternion.identity;
	Transform p;
	internal readonly List<Transform> children = new List<Transform>();

	internal Transform() { }

	public Vector3 localPosition { get { return lp; } set { lp = value; } }
	public Quaternion localRotation { get { return lr; } set { lr = value; } }
	public Vector3 localScale { get { return ls; } set { ls = value; } }
	public Vector3 localEulerAngles { get { return lr.eulerAngles; } set { lr = Quaternion.Euler(value); } }

	public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(lp, lr, ls); return (object)p == null ? m : p.localToWorldMatrix * m; } }
	public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
	public Vector3 position {
		get { return (object)p == null ? lp : p.localToWorldMatrix.MultiplyPoint3x4(lp); }
		set { lp = (object)p == null ? value : p.worldToLocalMatrix.MultiplyPoint3x4(value); }
	}
	public Quaternion rotation {
		get { return (object)p == null ? lr : p.rotation * lr; }
		set { lr = (object)p == null ? value : Quaternion.Inverse(p.rotation) * value; }
	}
	public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
	public Vector3 lossyScale { get { return (object)p == null ? ls : Vector3.Scale(p.lossyScale, ls); } }

	public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }
	public Vector3 InverseTransformPoint(Vector3 point) { return worldToLocalMatrix.MultiplyPoint3x4(point); }

	// `parent =` keeps the world pose, as in Unity.
	public Transform parent { get { return p; } set { SetParent(value, true); } }
	public void SetParent(Transform parent, bool worldPositionStays = true) {
		if ((object)parent == p) return;
		bool was = gameObject.activeInHierarchy;
		Vector3 wp = position, ws = lossyScale;
		Quaternion wr = rotation;
		if ((object)p != null) p.children.Remove(this);
		p = parent;
		if ((object)p != null) p.children.Add(this);
		if (worldPositionStays) {
			position = wp;
			rotation = wr;
			if ((object)p != null) {
				Vector3 s = p.lossyScale;
				ls = new Vector3(s.x != 0 ? ws.x / s.x : ls.x, s.y != 0 ? ws.y / s.y : ls.y, s.z != 0 ? ws.z / s.z : ls.z);
			} else ls = ws;
		}
		if (was != gameObject.activeInHierarchy) EngineHost.Walk(this);
	}

	public int GetChildCount() { return children.Count; }
	public IEnumerator GetEnumerator() { for (int i = 0; i < children.Count; i++) yield return children[i]; }
	public Transform Find(string name) {
		Transform t = this;
		foreach (var s in name.Split('/')) {
			t = t.children.Find(c => c.name == s);
			if ((object)t == null) return null;
		}
		return t;
	}
}
}
