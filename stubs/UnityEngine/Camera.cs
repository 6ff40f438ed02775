// Stand-in for the Unity engine: Camera with Unity's projection math (orthographic and perspective,
// normalized viewport rect, camera looking down its transform's +z, camera space -z forward).
using System.Linq;

namespace UnityEngine {
	public class Camera : Behaviour {
		public bool orthographic;
		public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
		public int cullingMask = -1, eventMask = -1;
		public TransparencySortMode transparencySortMode;
		float? _aspect;
		Rect _rect = new Rect(0, 0, 1, 1);
		public bool isOrthoGraphic { get { return orthographic; } set { orthographic = value; } }
		public float fov { get { return fieldOfView; } set { fieldOfView = value; } }
		public float near { get { return nearClipPlane; } set { nearClipPlane = value; } }
		public float far { get { return farClipPlane; } set { farClipPlane = value; } }
		public float aspect { get { return _aspect ?? (pixelHeight > 0 ? pixelRect.width / pixelRect.height : 1f); } set { _aspect = value; } }
		public Rect rect {
			get { return _rect; }
			set { _rect = Rect.MinMaxRect(Mathf.Clamp01(value.xMin), Mathf.Clamp01(value.yMin), Mathf.Clamp01(value.xMax), Mathf.Clamp01(value.yMax)); }
		}
		public Rect pixelRect {
			get { return new Rect(_rect.x * Screen.width, _rect.y * Screen.height, _rect.width * Screen.width, _rect.height * Screen.height); }
			set { rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
		}
		public int pixelWidth { get { return (int)pixelRect.width; } }
		public int pixelHeight { get { return (int)pixelRect.height; } }

		static Camera[] All() { return ((Camera[])FindObjectsOfType(typeof(Camera))).Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => c.depth).ToArray(); }
		public static Camera[] allCameras { get { return All(); } }
		/// <summary>
		/// With no enabled camera tagged MainCamera, this falls back to the enabled camera with the
		/// lowest depth; Unity's Camera.main gives null in that case.
		/// </summary>
		public static Camera main { get { Camera[] a = All(); return a.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? a.FirstOrDefault(); } }
		public static Camera mainCamera { get { return main; } }

		public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; } }
		public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
		public Matrix4x4 projectionMatrix {
			get {
				float a = aspect;
				return orthographic ? Matrix4x4.Ortho(-orthographicSize * a, orthographicSize * a, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
					: Matrix4x4.Perspective(fieldOfView, a, nearClipPlane, farClipPlane);
			}
		}

		public Vector3 WorldToViewportPoint(Vector3 p) {
			Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(p);
			Vector4 clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
			return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -c.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }
		public Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
		public Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
		// Near and far plane points (camera space) under a viewport point.
		void Unproject(Vector3 v, out Vector3 n, out Vector3 f) {
			Matrix4x4 ip = projectionMatrix.inverse;
			n = ip.MultiplyPoint(new Vector3(v.x * 2f - 1f, v.y * 2f - 1f, -1f));
			f = ip.MultiplyPoint(new Vector3(v.x * 2f - 1f, v.y * 2f - 1f, 1f));
		}
		public Vector3 ViewportToWorldPoint(Vector3 v) {
			Vector3 n, f;
			Unproject(v, out n, out f);
			float t = (-v.z - n.z) / (f.z - n.z);
			return cameraToWorldMatrix.MultiplyPoint3x4(n + (f - n) * t);
		}
		public Vector3 ScreenToWorldPoint(Vector3 s) { return ViewportToWorldPoint(ScreenToViewportPoint(s)); }
		public Ray ViewportPointToRay(Vector3 v) {
			Vector3 n, f;
			Unproject(v, out n, out f);
			Matrix4x4 m = cameraToWorldMatrix;
			Vector3 o = m.MultiplyPoint3x4(n);
			return new Ray(o, m.MultiplyPoint3x4(f) - o);
		}
		public Ray ScreenPointToRay(Vector3 s) { return ViewportPointToRay(ScreenToViewportPoint(s)); }
	}
}
