/*
 * Base component for touchable mesh objects. It holds a mesh, a renderer and vertex colors, and
 * combines two fade factors into vertex alpha. It maps raycast hits to normalized box coordinates
 * and turns finger callbacks into C# events. Opacity and alpha are stored separately and
 * multiplied, so either one at zero hides the renderer. Each virtual On* method raises its
 * matching event with this component as sender, and subclasses can override these methods and
 * UpdateMesh, which is empty here.
 */
using UnityEngine;
using System;

[ExecuteInEditMode]
public class GKBase:MonoBehaviour {

	# region Events

	public event Action<GKBase,int,Vector3> onFingerDown;
    public event Action<GKBase,int> onFingerUp;
    public event Action<GKBase,int> onFingerOver;
    public event Action<GKBase,int> onFingerOut;
	public event Action<GKBase,int> onFingerStationary;
    public event Action<GKBase,int,int> onTap;
    public event Action<GKBase,int,Vector3> onDrag;
    public event Action<GKBase,int,GKBase> onDragOver;
    public event Action<GKBase,int,GKBase> onDragOut;
    public event Action onDestroy;
	
	#endregion
	
	# region Field
	
	[NonSerialized]
	public Mesh mesh;
	
	[HideInInspector]
	public Renderer _renderer;
	
	[NonSerialized]
    public object userData;
	
	[NonSerialized]
	protected Color32 _color;
	
	[NonSerialized]
	protected Color32[] _colors;
    
    [NonSerialized]
    public bool meshUpdated;
	
    [HideInInspector]
    public bool ghost;
	
	/// <summary>
	/// OnDestroy destroys the mesh only when this is true, so a mesh this component does not own is
	/// left alone.
	/// </summary>
	protected bool meshCreated;

    public Vector3? DragAndDropPlanePerpendicular;
	
	protected float _opacity = 1;
	/// <summary>
	/// Setting this calls UpdateOpacity, which clamps the value to 0..1 and applies it together
	/// with alpha.
	/// </summary>
	public float opacity {
		get {
			return _opacity;
		}
        set {
			UpdateOpacity(value);
		}
	}	
	
	protected float _alpha = 1;
	public float alpha {
		get {
			return _alpha;
		}
        set {
			UpdateAlpha(value);
		}
	}

    /// <summary>
    /// Takes a column and row from 0 to 1 measured from the box's top-left corner; it always
    /// reports opaque here.
    /// </summary>
    public virtual bool PointOpaque(float c, float r) {
        return true;
    }

    /// <summary>
    /// The hit must be on a BoxCollider, because its center and size define the 0..1 square.
    /// </summary>
    public bool PointOpaque(RaycastHit hit) {
        var box = hit.collider as BoxCollider;
		var localPoint = box.transform.InverseTransformPoint(hit.point);
		// Example: center (0,0), size (2,2) and local point (1,1) give c = 0.5 + 1/2 = 1 and r =
		// 0.5 + (0-1)/2 = 0, the top-right corner; y is flipped so r grows downward.
		var c = 0.5f + (-box.center.x + localPoint.x)/box.size.x;
		var r = 0.5f + ( box.center.y - localPoint.y)/box.size.y;
		return PointOpaque(c, r);
    }
	
	public bool buttonEnabled {
		get {
			// Reports false when there is no collider; setting the value with no collider does
			// nothing.
			return collider?collider.enabled:false;
		}
		set {
			if(collider) {
				collider.enabled = value;
			}
		}
	}

	#endregion
	
	# region Methods
	
	/// <summary>
	/// Unless force is set, an unchanged value returns at once. The stored value is multiplied by
	/// alpha to get the vertex alpha.
	/// </summary>
	public void UpdateOpacity ( float f, bool force = false ) {
		f = Mathf.Clamp01(f);
		if( _opacity == f && !force) {
			return;
		}
        _opacity = f;
		f *= _alpha;
		
		// The renderer is switched only when the product crosses between zero and nonzero. When it
		// turns off, the method returns before touching colors, so the vertices keep their last
		// nonzero alpha.
		if( _renderer != null && _renderer.enabled != (f != 0) ) {
			_renderer.enabled = f != 0;
			if( f == 0 ) {
				return;
			}
		}
		if( _colors == null ) { 
			return;
		}
		for( int i = 0; i < _colors.Length; i++ ) {
			// Each vertex alpha is the base color's alpha times the product, truncated to a byte;
			// for example, 200 × 0.5 × 0.5 gives 50.
			_colors[i].a = (byte)( _color.a * f );
		}
		// Colors are pushed to the mesh only when it has vertices.
		if( mesh != null && mesh.vertices.Length > 0 ) { 
			mesh.colors32 = _colors;
		}
        
        
        
    }
	
	/// <summary>
	/// Mirrors UpdateOpacity with the roles swapped: alpha is stored and then multiplied by
	/// opacity.
	/// </summary>
	public void UpdateAlpha ( float f, bool force = false ) {
		f = Mathf.Clamp01(f);
		if( _alpha == f && !force) {
			return;
		}
        _alpha = f;
		f *= _opacity;
	
		if( _renderer != null && _renderer.enabled != (f != 0) ) {
			_renderer.enabled = f != 0;
			if( f == 0 ) {
				return;
			}
		}
		if( _colors == null ) { 
			return;
		}
		for( int i = 0; i < _colors.Length; i++ ) {
			_colors[i].a = (byte)( _color.a * f );
		}
		if( mesh != null && mesh.vertices.Length > 0 ) { 
			mesh.colors32 = _colors;
		}
	}

	public void UpdateOpacityRecursively( float f, GKBase[] children = null ) {
		UpdateOpacity(f);
		// GetComponentsInChildren also returns this component, so it is updated twice; the second
		// call returns early because the value is unchanged.
		foreach(var child in children ?? transform.GetComponentsInChildren<GKBase>()) {
			if(child) child.UpdateOpacity(f);
		}
	}
	
	public void UpdateAlphaRecursively( float f, GKBase[] children = null ) {
		UpdateAlpha(f);
		foreach(var child in children ?? transform.GetComponentsInChildren<GKBase>()) {
			if(child) child.UpdateAlpha(f);
		}
	}
	
	public virtual void UpdateMesh () {}

    public void SetRQ(int index) {
        foreach (var m in renderer.materials) {
           m.renderQueue = index;
        }
    }
	
	public virtual void OnFingerStationary( int fingerId ) {
		if(onFingerStationary != null) onFingerStationary(this, fingerId);
	}
    
    public virtual void OnFingerDown( int fingerId, Vector3 position ) {
		if(onFingerDown != null) onFingerDown(this, fingerId, position);
	}
    
    public virtual void OnFingerUp( int fingerId ) {
		if(onFingerUp != null) onFingerUp (this, fingerId);
	}
	    
    public virtual void OnFingerOver( int fingerId ) {
        if(onFingerOver != null) onFingerOver (this, fingerId);
    }
    
    public virtual void OnFingerOut( int fingerId ) {
        if(onFingerOut != null) onFingerOut (this, fingerId);
    }
    
    public virtual void OnTap( int fingerId, int tapCount ) {
        if(onTap != null) onTap (this, fingerId, tapCount);
    }
	
	public virtual void OnDrag( int fingerId, Vector3 deltaPosition ) {
        if(onDrag != null) onDrag (this, fingerId, deltaPosition);
    }
    
    public virtual void OnDragOver( int fingerId, GKBase gkbase ) {
        if(onDragOver != null) onDragOver(this, fingerId, gkbase);
    }
    
    public virtual void OnDragOut( int fingerId, GKBase gkbase ) {
        if(onDragOut != null) onDragOut(this, fingerId, gkbase);
    }
	
	/// <summary>
	/// Listeners are told first; after that the mesh is destroyed only if this component created
	/// it.
	/// </summary>
	void OnDestroy () {
		if(onDestroy != null) onDestroy();
		if(mesh != null && meshCreated) Destroy(mesh);
	}
	
	#endregion
}
