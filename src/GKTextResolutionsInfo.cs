using System;
using UnityEngine;

[Serializable]
public class GKTextResolutionsInfo
{
    /// <summary>
    /// Font for this resolution; when it is missing or has size 0, GKText draws with the parent
    /// resolution's entry instead.
    /// </summary>
    public GKDataFont    font;               // font asset
    public bool         enabled = true;     // is visible in this resolution
    public bool         inherits = true;    // inherits from lower resolution
    public Vector2      position = Vector2.zero;        // left, bottom
    public Vector2      deltaPosition = Vector2.zero;   // relative from left, bottom
    public Vector2 scale = Vector2.one;     // X, Y
    public float        fontSize = 1;
    public float        lineHeight = 1;
    public float        charSpacing = 1;
    public Vector3      shadowBias = new Vector3(1, 1, 0);
    public float        outlineWidth = 1;
    /// <summary>
    /// Zero or less disables wrapping; measured in the same scaled units as line widths.
    /// </summary>
    public float        maxWidth;   // automatic line wrapping

    /// <summary>
    /// Only font, position and scale are reset; the other settings keep their values.
    /// </summary>
    public void Reset()
    {
        font = null;
        position = Vector2.zero;
        scale = Vector2.one;
    }
}
