/*
 * Draws a flat object from per-layout data held in info. SetResolution picks the entry for a
 * layout index, falling back to the current layout's parent when the object has no entry or no
 * geometry of its own. It then places the transform, loads missing atlas textures from Resources,
 * and calls UpdateMesh to copy vertices, UVs, colours and packed submesh triangles into the Mesh.
 * The color setter and UpdateMesh share the cached _colors array, whose alpha is the colour alpha
 * scaled by _opacity and _alpha. PointOpaque answers hit tests from run-length opacity rows.
 */
using UnityEngine;

/// <summary>
/// Gamekit Object class
/// </summary>

public class GKObject : GKBase
{
	public GKObjectInfo info;

	public Color32 color
	{
		get { return info.color; }
		set
		{
			// Assigning the colour already stored returns at once, so no mesh work is done.
			if (value.Equals(info.color)) return;
			info.color = value;
			_color = value;
			// With no resolution data, mesh or colours yet, a full SetResolution builds them;
			// otherwise only the colours are rewritten.
			if (info.resolutionData == null || mesh == null || _colors == null)
				SetResolution(GKResolutionManager.resolution);
			else
			{
				for (int i = 0; i < _colors.Length; i++)
				{
					_colors[i] = _color;
					// Example: colour alpha 200 with _opacity 0.5 and _alpha 1 gives 100; the byte
					// cast drops any fraction.
					_colors[i].a = (byte)(_color.a * _opacity * _alpha);
				}
				mesh.colors32 = _colors;
			}
		}
	}

	/// <summary>
	/// Rebuilds for the manager's current layout each time the component is enabled, once info has
	/// been assigned.
	/// </summary>
	void OnEnable()
	{
		if (info != null)
			SetResolution(GKResolutionManager.resolution);
	}

	public void SetResolution(int resolution)
	{
		// Returns early when there is no resolution table or the index is negative. It also
		// returns when that index is already built and the colour cache, renderer, material and
		// texture all exist, so a missing texture forces a rebuild.
		if (info.resolutions == null || resolution < 0 || (resolution == info.initializedResolution &&
			_colors != null && _renderer != null && _renderer.sharedMaterial != null && _renderer.sharedMaterial.mainTexture != null))
			return;

		if (GKResolutionManager.instance == null)
			GKResolutionManager.Init();

		// An index past this object's table falls back to the current layout's parent; with no
		// parent the object is left unchanged.
		if (info.resolutions.Length <= resolution)
		{
			if (GKResolutionManager.currentResolution == null || GKResolutionManager.currentResolution.parent < 0)
				return;
			resolution = GKResolutionManager.currentResolution.parent;
		}
		info.currentResolution = info.resolutions[resolution];
		// A disabled entry deactivates the GameObject only when isPlaying is set; otherwise it is
		// just not rebuilt.
		if (!info.currentResolution.enabled)
		{
			if (GKResolutionManager.isPlaying) gameObject.SetActive(false);
			return;
		}

		info.initializedResolution = resolution;

		if (_renderer == null)
			_renderer = renderer ?? gameObject.AddComponent<MeshRenderer>();

		if (mesh == null)
		{
			MeshFilter filter = gameObject.GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
			if (mesh != null) Destroy(mesh);
			// The filter's existing shared mesh is reused; only when it has none is a new Mesh
			// made and meshCreated set.
			mesh = filter.sharedMesh;
			if (mesh == null)
			{
				meshCreated = true;
				mesh = new Mesh();
				filter.sharedMesh = mesh;
			}
		}
		// An entry without materials or vertices borrows geometry from the parent layout's entry,
		// while position and scale still come from currentResolution. If the borrowed entry is
		// empty too, the mesh is cleared.
		if (info.currentResolution.materials == null || info.currentResolution.vertices == null || info.currentResolution.vertices.Length == 0)
		{
			if (GKResolutionManager.currentResolution == null || 
				GKResolutionManager.currentResolution.parent < 0) info.resolutionData = info.currentResolution;
			else info.resolutionData = info.resolutions[GKResolutionManager.currentResolution.parent];

			if (info.resolutionData.materials == null || info.resolutionData.vertices == null || info.resolutionData.vertices.Length == 0)
			{
				mesh.Clear();
				return;
			}
		}
		else info.resolutionData = info.currentResolution;
		Vector3 position = info.currentResolution.position + info.currentResolution.deltaPosition;

		// The current z is kept so that layout positions never change depth ordering.
		position.z = transform.localPosition.z;
		transform.localPosition = position;

		// Only materials lacking a mainTexture whose path starts with "Assets/Resources/" are
		// loaded. Substring(17) strips that prefix to form the key in the shared atlas material
		// table.
		if (info.resolutionData.materials != null)
            for(int i = 0; i < info.resolutionData.materials.Length; i++)
            	if (info.resolutionData.materials[i] != null && info.resolutionData.materials[i].mainTexture == null && info.resolutionData.texturePath != null && 
					info.resolutionData.texturePath[i] != null && info.resolutionData.texturePath[i].IndexOf("Assets/Resources/") == 0)
					{
						string resourcePath = GKResources.GetResourcePath(info.resolutionData.texturePath[i]);
						Debug.Log("Loading: " + resourcePath + "  for: " + (transform.parent != null ? transform.parent.name : "") + "/" + name);
						info.resolutionData.materials[i].mainTexture = Resources.Load(resourcePath, typeof(Texture2D)) as Texture2D;
						GKResources.atlasMaterials[info.resolutionData.texturePath[i].Substring(17)] = info.resolutionData.materials[i];
					}
		UpdateMesh();
	}

	/// <summary>
	/// Whether the specified point on the object is opaque and is not alpha-cut.
	/// </summary>

	public override bool PointOpaque (float c, float r)
	{
		// If this symbol is not marked as 'alpha-cut', return 'true'
		if (info.opaqueData == null || info.opaqueData.Length == 0) return true;

		// Out of bounds returns 'false'
		if (c < 0f || r < 0f || c >= 1f || r >= 1f) return false;

		// opaqueData is read as: [0] width in pixels, [1] row count, then 8 values per row holding
		// alternating transparent and opaque run lengths. Example: r 0.5 with 4 rows reads the row
		// starting at 2 + 2*8 = 18.
		int strip = 2 + (int)(r * info.opaqueData[1]) * 8;
		int end = strip + 8;

		// Example: width 10 with runs of 3 transparent then 5 opaque; c 0.4 gives pixel 4, which
		// falls in the opaque run, so true. Pixels beyond all four run pairs give false.
		int pixel = (int)(c * info.opaqueData[0]);
		int totalPixels = 0;

		while (strip < end - 1)
		{
			totalPixels += info.opaqueData[strip++];
			if (pixel < totalPixels) return false;
			totalPixels += info.opaqueData[strip++];
			if (pixel < totalPixels) return true;
		}
		return false;
	}

	/// <summary>
	/// Updates the final mesh.
	/// </summary>
	public override void UpdateMesh ()
	{                     
		GKObjectResolutionsInfo resData = info.resolutionData;
		GKObjectResolutionsInfo resCurrent = info.currentResolution;
		mesh.Clear(); 
		// Colours are rebuilt when the vertex count changes or info.color no longer equals the
		// cached _color.
		if (_colors == null || _colors.Length != resData.vertices.Length || !_color.Equals(info.color))
		{
			_color = info.color;
			_colors = new Color32[resData.vertices.Length];
			for (int i = 0; i < _colors.Length; i++ )
			{
				_colors[i] = _color;
				_colors[i].a = (byte)(_color.a * _opacity * _alpha);
			}
		}
		// A non-unit scale builds scaled copies with z set to 0; a unit scale assigns
		// resData.vertices directly.
		if (resCurrent.scale.x != 1 || resCurrent.scale.y != 1)
		{
			Vector3[]v=new Vector3[resData.vertices.Length];
			for (int i = 0; i < v.Length ; i++ )
			{
				v[i]=new Vector3(resData.vertices[i].x * resCurrent.scale.x,resData.vertices[i].y * resCurrent.scale.y,0f);
			}
			mesh.vertices =v; 
		}
		else
			mesh.vertices = resData.vertices; 
		mesh.uv = resData.uv;
		mesh.uv1 = resData.uv1;
		mesh.colors32 = _colors;
		int[]triangles=resData.triangles;
		// triangles is packed as the submesh count, then for each submesh its index count followed
		// by that many indices; {1,3,0,1,2} is one submesh holding triangle 0,1,2.
		mesh.subMeshCount = triangles[0];
		int idx = 1;
		for (int i = 0; i < triangles[0]; i++)
		{
			int tmpLength=triangles[idx++];
			int[]tmpTriangles=new int[tmpLength];
			for (int j = 0; j < tmpLength; j++)
			{
				tmpTriangles[j]=triangles[idx++];
			}
			mesh.SetTriangles(tmpTriangles,i);
		}
		if (_renderer == null)
			_renderer = gameObject.GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
		if (resData.materials != null)
			_renderer.sharedMaterials = resData.materials;
        mesh.RecalculateBounds();

		// For buttons, an existing BoxCollider is centred on the mesh bounds and sized from
		// resData.size times scale and buttonScale, keeping the mesh depth.
		if (info.button)
		{
			BoxCollider box = GetComponent<BoxCollider>();
			if (box != null)
			{
				box.center = mesh.bounds.center;
				box.size = new Vector3(resCurrent.scale.x * resData.size.x * info.buttonScale.x, 
					resCurrent.scale.y * resData.size.y * info.buttonScale.y, mesh.bounds.size.z);
			}
		}
	}
}
