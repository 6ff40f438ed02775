// Stand-in for the Unity engine: box colliders and ray casts against them (oriented boxes in world
// space; flat boxes of zero depth are hit too).
using System.Collections.Generic;

namespace UnityEngine {
	public abstract class Collider : Component {
		public bool enabled = true, isTrigger;
		public abstract Bounds bounds { get; }
		// Distance along the ray (unit direction) to the first surface hit, or -1.
		internal abstract float Intersect(Ray ray);
	}

	public class BoxCollider : Collider {
		public Vector3 center, size = Vector3.one;
		// As in Unity, a box added to an object with a mesh takes the mesh's bounds.
		internal override void OnAdded() {
			MeshFilter f = GetComponent<MeshFilter>();
			if (f != null && f.sharedMesh != null) { Bounds b = f.sharedMesh.bounds; center = b.center; size = b.size; }
		}
		public override Bounds bounds { get { return new Bounds(center, size).Transformed(transform.localToWorldMatrix); } }
		// Slab test in the box's local space; the ray parameter stays a world distance since the map is affine.
		internal override float Intersect(Ray ray) {
			Matrix4x4 w = transform.worldToLocalMatrix;
			Vector3 o = w.MultiplyPoint3x4(ray.origin), d = w.MultiplyVector(ray.direction);
			float tn = float.NegativeInfinity, tf = float.PositiveInfinity;
			for (int i = 0; i < 3; i++) {
				float h = Mathf.Abs(size[i]) * 0.5f, lo = center[i] - h, hi = center[i] + h;
				if (float.IsNaN(o[i]) || float.IsNaN(d[i])) return -1f;
				if (d[i] == 0f) { if (o[i] < lo || o[i] > hi) return -1f; continue; }
				float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
				if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
				if (t1 > tn) tn = t1;
				if (t2 < tf) tf = t2;
				if (tn > tf) return -1f;
			}
			return tn >= 0f ? tn : -1f;
		}
	}

	public static class Physics {
		public const int DefaultRaycastLayers = ~(1 << 2);
		public static RaycastHit[] RaycastAll(Ray ray, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) {
			var hits = new List<RaycastHit>();
			foreach (Collider c in (Collider[])Object.FindObjectsOfType(typeof(Collider))) {
				if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
				float t = c.Intersect(ray);
				if (t >= 0f && t <= distance) hits.Add(new RaycastHit { point = ray.GetPoint(t), distance = t, collider = c });
			}
			return hits.ToArray();
		}
	}
}
