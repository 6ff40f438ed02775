/*
 * Positions a GameObject and sizes its box collider from per-resolution layout data. OnEnable
 * applies GKResolutionManager.resolution, and SetResolution picks the matching
 * GKBoxResolutionInfo, then calls UpdateMesh.
 */
using UnityEngine;
using System;

[Serializable]
public class GKBoxResolutionInfo {
	public bool enabled = true;
	public bool inherits = true;
	public Vector2 position = Vector2.zero;
	public Vector2 deltaPosition = Vector2.zero;
	public Vector2 size = Vector2.one;
	public float scale = 1;
	
	public void Reset () {
		
	}
}

[Serializable]
public class GKBoxInfo {
	public GKBoxResolutionInfo[] resolutions;
	public int resolutionsMask = -1;
	
	[NonSerialized]
	public int initializedResolution = -1;
	[NonSerialized]
	public GKBoxResolutionInfo currentResolution;
}

public class GKBox:GKBase {
	
	public GKBoxInfo info;
	
	# region UnityMethods
	
	protected virtual void OnEnable() {
		if(info != null) {
        	SetResolution (GKResolutionManager.resolution);
		}
	}
	
	#endregion
	
	#region ResolutionMethods
	
	public virtual void SetResolution ( int resolution, int defaultResolution = -1 ) {
		
        // Returns early when there is no data, when the index is negative, or when that resolution
        // is already applied.
        if( info.resolutions == null || resolution < 0 || resolution == info.initializedResolution ) {
			return;
		}
		if(GKResolutionManager.instance == null) GKResolutionManager.Init();
		if(info.resolutions.Length <= resolution) {
			// An index past the array falls back to the manager's parent resolution, or stops if
			// there is none.
			if(GKResolutionManager.currentResolution == null || GKResolutionManager.currentResolution.parent < 0) return;
			resolution = GKResolutionManager.currentResolution.parent;
		}
        info.currentResolution = info.resolutions[resolution];
		
		
		
        if( !info.currentResolution.enabled ) {
			// A disabled resolution deactivates the object only in play mode and is not recorded,
			// so a later call tries again.
			if(GKResolutionManager.isPlaying) gameObject.SetActive(false);
			return;
		}
		info.initializedResolution = resolution;

        
		
		
		// The local position is position plus deltaPosition, and the current z is kept.
		var position = (Vector3)(info.currentResolution.position + info.currentResolution.deltaPosition);
		position.z = transform.localPosition.z;
		transform.localPosition = position;
		UpdateMesh ();
    }
	
	public override void UpdateMesh () {
		var collider = GetComponent<BoxCollider>();
		if( collider != null ) { 
			collider.isTrigger = true;
			collider.center = new Vector3(0, 0, 0);
			// The trigger is size times scale and almost flat; for example, size (100,40) with
			// scale 2 gives (200, 80, 0.0001).
			collider.size = new Vector3( info.currentResolution.size.x*info.currentResolution.scale, info.currentResolution.size.y*info.currentResolution.scale, 0.0001f );
		}
    }
	
	#endregion
}
