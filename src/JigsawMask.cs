/*
 * A ScriptableObject asset holding a mask's width, height and id, its texture arrays, and one
 * serializable record per piece with its rectangle, neighbor indices, mesh vertices, triangles, UV
 * sets and opaque bytes.
 */
using UnityEngine;
using System;
using Object = UnityEngine.Object;

[Serializable]
public class JigsawMaskPiece {
	public int index;
	public int x;
	public int y;
	public int w;
	public int h;
	public int cx;
	public int cy;
	public int[] neighbors;
	/// <summary>
	/// dupIndex starts at -1 unless it is assigned.
	/// </summary>
	public int dupIndex = -1;
	public int atlasIndex;
	public int shadowIndex;
	public Vector2[] uv;
	public Vector2[] uv1;
	public Vector2[] shadowUv;
	public Vector3[] vertices;
	public Vector3[] shadowVertices;
	public int[] triangles;
	public byte[] opaqueData;
}

[Serializable]
public class JigsawMask : ScriptableObject {
	public int width;
	public int height;
	public string id;
	public JigsawMaskPiece[] pieces;
	public Texture2D[] atlasTextures;
	public Texture2D[] bumpmapTextures;
	public Texture2D[] shadowTextures;
	public Texture2D maskTexture;
}
