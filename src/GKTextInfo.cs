/*
 * Serializable style and layout settings for one GKText: anchor, gradient colours, alignment, wrap
 * mode, shadow and outline, button hit box, and one GKTextResolutionsInfo per resolution. The
 * non-serialized fields hold GKText.SetResolution's runtime choice.
 */
using UnityEngine;
using System;

[Serializable]
public class GKTextInfo
{
    public TextAnchor   anchore = TextAnchor.MiddleCenter;
    public Color32      topColor = new Color32(255, 255, 255, 255);
    public Color32      bottomColor = new Color32(255, 255, 255, 255);
    public TextAlignment align;
    public bool         wrapByWord = true;     // if true then automatic line wrapping will treat a word as a unit

    public bool         shadow;
    public Color32      shadowColor = new Color32(0, 0, 0, 255);
    
    public bool         outline;
    public Color32      outlineColor = new Color32(0, 0, 0, 255);

    public bool         button;
    public Vector2      buttonScale = Vector2.one;

    public string guid;
    public int instanceId;
    public GKTextResolutionsInfo[] resolutions;
    
    [NonSerialized]
    public int initializedResolution;
    [NonSerialized]
    public GKTextResolutionsInfo currentResolution;
    /// <summary>
    /// Source of the font and size settings; it may be the parent resolution's entry while
    /// currentResolution supplies the position.
    /// </summary>
    [NonSerialized]
    public GKTextResolutionsInfo resolutionData;

    public int resolutionsMask = -1;
}
