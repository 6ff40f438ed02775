/*
 * Serializable bitmap font data: each glyph has an atlas rectangle, draw offsets, an advance, a
 * page index, four UV corners and kerning pairs. Glyphs are grouped into fonts with texture pages,
 * and the fonts are stored in a GKDataFonts asset.
 */
using UnityEngine;
using System;
using System.Collections;

[Serializable]
public class GKDataCharKerning {
    public int id;
    public float kerning;
}

[Serializable]
public class GKDataCharInfo {
    public int id;
    public int x;
    public int y;
    public int width;
    public int height;
    public int xOffset;
    public int yOffset;
    public int xAdvance;
    public int page;
    public int srcPage;

    public Vector2 uv0;
    public Vector2 uv1;
    public Vector2 uv2;
    public Vector2 uv3;

    public GKDataCharKerning[] kernings;

}

[Serializable]
public class GKDataCharPage {
	public string texturePath;
	public Material material;
}

[Serializable]
public class GKDataCharPageSrc {
	public string materialGUID;
	public string textureGUID;
	public int width;
	public int height;
}


[Serializable]
public class GKDataFont {
    public string guid;
    public string name;
    public int lineHeight;
    public int baseHeight;
    public int size;
    public float charSpacing;
    public float xoffset;
    public float yoffset;
    public bool unicode;
    
    public GKDataCharPage[] pages;
	public GKDataCharPageSrc[] srcPages;
    public GKDataCharInfo [] chars;

    /// <summary>
    /// These lookup tables are not saved with the asset, so they start null after loading.
    /// </summary>
    [NonSerialized]
    public System.Collections.Hashtable id2char; // int keys
    [NonSerialized]
    public GKDataCharInfo [] ascii2char;
}

[Serializable]
public class GKDataFonts:ScriptableObject {
	public GKDataFont[] fonts = new GKDataFont[0];
}
