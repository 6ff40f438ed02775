/*
 * Serializable layout data for one on-screen object: shared settings plus one
 * GKObjectResolutionsInfo per resolution, holding position, scale, size, center, texture
 * references and mesh arrays. Fields marked NonSerialized hold runtime state that is never saved.
 * Reset clears the texture, material and mesh data and sets scale back to one, leaving position,
 * size, center and the flags unchanged.
 */
using UnityEngine;

[System.Serializable]
public class GKObjectResolutionsInfo {
	public bool enabled = true;
	public string textureGuid;
	public bool inherits = true;
	public Vector2 position = Vector2.zero;
	public Vector2 deltaPosition = Vector2.zero;
	public Vector2 scale = Vector2.one;
	public Vector2 size;
	public Vector2 center = Vector2.zero;
	public Vector2 deltaCenter = Vector2.zero;
	public string[] texturePath;
	public Material[] materials;
	public Vector3[] vertices;
	public Vector2[] uv;
	public Vector2[] uv1;
	public int[] triangles;
	
	public void Reset() {
		textureGuid = null;
		texturePath = null;
		materials = null;
		vertices = null;
		uv = null;
		uv1 = null;
		triangles = null;
		scale = Vector2.one;
	}
}
[System.Serializable]
public class GKObjectInfo {
	public string guid;
	public int instanceId;
	[System.NonSerialized]
	public int initializedResolution;
	
	public bool button;
	public GKObjectResolutionsInfo[] resolutions;
	public byte[] opaqueData;
	
	/// <summary>
	/// -1 sets every bit of the mask.
	/// </summary>
	public int resolutionsMask = -1;
	public GameKit.Anchor anchor = GameKit.Anchor.MidCenter;
	
	public Color32 color = new Color32(255, 255, 255, 255);
	
	public bool opaqueButton = true;
	public Vector2 buttonScale = Vector2.one;
	
	[System.NonSerialized]
	public GKObjectResolutionsInfo currentResolution, resolutionData;
}
