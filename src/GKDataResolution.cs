/*
 * Serializable resolution list: platforms holds an OR of Platform bit flags, so iOS plus Android
 * is 3, and a parent of -1 means none.
 */
using UnityEngine;
using System;

[Serializable]
public class GKResolution {
	
	public enum Platform {
		iOS = 0x01,
		Android = 0x02,
		OSX = 0x04,
		Windows = 0x08,
		WebPlayer = 0x10,
		FlashPlayer = 0x20,
		GoogleNative = 0x40
	}
	
	public bool enabled = true;
	public string guid;
	public string name;
	public bool isDefault;
	public bool isRetina;
	public int width;
	public int height;
	public int platforms;
	public int parent = -1;
	public int positionParent = -1;
}

[Serializable]
public class GKDataResolution : ScriptableObject {
	public GKResolution[] resolutions;
}
