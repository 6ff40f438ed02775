/*
 * Extension helpers that build scene objects for the game kit. Each Create method makes a new
 * GameObject under the given parent, at local zero with unit scale, and adds one component; the
 * GKBase overloads just forward to the Transform ones. The CreateSprite overloads fill the
 * GKObjectResolutionsInfo slot of the current resolution with a quad or a grid mesh, sized in
 * pixels at 100 per unit, and apply it with SetResolution. AddComponent finds or creates the
 * persistent GameKit root, so each behaviour type exists once there.
 */
using UnityEngine;

public static class GameKit
{
	public enum Anchor
	{
		TopLeft,
		TopCenter,
		TopRight,
		MidLeft,
		MidCenter,
		MidRight,
		BotLeft,
		BotCenter,
		BotRight,
	}

    public enum TextureCompression
    {
        Uncompressed,
        Reduced16Bit,
        Compressed,
    }
    
    public static void DestroyChildren(this GKBase parent)
    {
        // Object.Destroy is deferred to the end of the frame, so iterating the transform while
        // destroying skips no child, but the children remain until then.
        foreach (Transform child in parent.transform)
            Object.Destroy(child.gameObject);
    }

    public static GKBase CreateBase(this GKBase parent, string name = "new-base")
    {
        return parent.transform.CreateBase(name);
    }

    public static GKSwipeBox CreateSwipebox(this GKBase parent, string name = "new-swipebox")
    {
        return parent.transform.CreateSwipebox(name);
    }
	
	public static GKObject CreateObject(this GKBase parent, string name = "new-obj", int layer = 0)
    {
        return parent.transform.CreateObject(name, layer);
    }
	
    public static GKText CreateText(this GKBase parent, string name = "new-text", int layer = 0)
    {
        return parent.transform.CreateText(name, layer);
    }

    public static GKBase CreateBase(this Transform parent, string name = "new-base")
    {
        // The initializer sets the parent first, then zero local position and unit scale, so the
        // object sits on its parent's origin.
        return new GameObject(name)
        {
			transform = {
	            parent          = parent,
	            localPosition   = Vector3.zero,
	            localScale      = Vector3.one
			}
        }.AddComponent<GKBase>();
    }

    public static GKSwipeBox CreateSwipebox(this Transform parent, string name = "new-swipebox")
    {
        return new GameObject(name)
        {
			transform = {
	            parent          = parent,
	            localPosition   = Vector3.zero,
	            localScale      = Vector3.one
			}
        }.AddComponent<GKSwipeBox>();
    }

    public static GKText CreateText(this Transform parent, string name = "new-text", int layer = 0)
    {
        // Unlike CreateBase and CreateSwipebox, the text object is given the layer passed in.
        return new GameObject(name)
        {
            layer = layer,
			transform = {
	            parent          = parent,
	            localPosition   = Vector3.zero,
	            localScale      = Vector3.one
			}
        }.AddComponent<GKText>();
    }

    /// <summary>
    /// Does the same setup step by step and also gives the object an info with one empty slot per
    /// known resolution. CreateSprite fills only the slot for the current resolution.
    /// </summary>
    public static GKObject CreateObject(this Transform parent, string name = "new-obj", int layer = 0)
    {
        GameObject go			= new GameObject(name);
        go.layer				= layer;
        go.transform.parent		= parent;
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;
        GKObject g				= go.AddComponent<GKObject>();
        g.info					= new GKObjectInfo();
        g.info.resolutions		= new GKObjectResolutionsInfo[GKResolutionManager.resolutions.Length];
        return g;
    }
    
    /// <summary>
    /// Takes the other text's info as it is and reapplies the current resolution to this object.
    /// </summary>
    public static GKText CopyFrom(this GKText self, GKText gktext)
	{
		self.info = gktext.info;
        self.SetResolution(GKResolutionManager.resolution, -1);
		return self;
	}
	
	public static GKObject CopyFrom(this GKObject self, GKObject gkobject)
	{
		self.info = gkobject.info;
        self.SetResolution(GKResolutionManager.resolution);
		return self;
	}
	
	/// <summary>
	/// Makes a new material on each call and uses the texture's pixel size. A 256x128 texture gives
	/// a 2.56 by 1.28 unit sprite.
	/// </summary>
	public static GKObject CreateSprite(this GKObject gk, Texture2D texture)
	{
		Material material	= new Material(Shader.Find("GameKit/Alpha Blended"));
		material.mainTexture = texture;
		return gk.CreateSprite(material, texture.width, texture.height);
	}
	
	/// <summary>
	/// Builds a single quad centered on the object, for the current resolution only, and records
	/// the object's local position in that slot.
	/// </summary>
	public static GKObject CreateSprite(this GKObject gk, Material material, int width, int height, System.Action<GKObjectResolutionsInfo> callback = null)
	{
		int resolutionIndex					= GKResolutionManager.resolution;

		GKObjectResolutionsInfo resolution	= new GKObjectResolutionsInfo();
		gk.info.resolutions[resolutionIndex]= resolution;
		
		resolution.size						= new Vector2((float)width/100, (float)height/100);
		resolution.position					= gk.transform.localPosition;
		resolution.enabled					= true;
		resolution.materials				= new Material[]{material};
		resolution.scale					= Vector2.one;
		resolution.texturePath				= null;
		
		resolution.triangles				= new int[8];
		resolution.uv						= new Vector2[4];
		resolution.vertices					= new Vector3[4];
		
		// Half size uses integer division before scaling, so an odd width leans right. Width 101
		// gives x = -0.5 and w = 1.01, spanning -0.5 to 0.51.
		float x								=-(width/2)/100f;
		float y								=-(height/2)/100f;
		float w								= width/100f;
		float h								= height/100f;
		
		// Corners run bottom-left, bottom-right, top-right, top-left, matched one to one with the
		// full-texture uv below.
		resolution.vertices[0]				= new Vector3(x  , y  );
		resolution.vertices[1]				= new Vector3(x+w, y  );
		resolution.vertices[2]				= new Vector3(x+w, y+h);
		resolution.vertices[3]				= new Vector3(x  , y+h);
		
		resolution.uv[0]					= new Vector2(0, 0);
		resolution.uv[1]					= new Vector2(1, 0);
		resolution.uv[2]					= new Vector2(1, 1);
		resolution.uv[3]					= new Vector2(0, 1);
	
		resolution.triangles[0]				= 1;
		resolution.triangles[1]				= 6;
		resolution.triangles[2]				= 0;
		resolution.triangles[3]				= 2;
		resolution.triangles[4]				= 1;
		resolution.triangles[5]				= 0;
		resolution.triangles[6]				= 3;
		resolution.triangles[7]				= 2;
		
        // The callback can change the slot after the defaults are set and before SetResolution
        // applies it.
        if (callback != null)
            callback(resolution);

		gk.info.initializedResolution = -1;
		gk.SetResolution(resolutionIndex);
        return gk;
	}
	
	/// <summary>
	/// Builds a grid of dicex by dicey cells. Cell widths and heights are stretched by diceXScale
	/// and diceYScale while texture coordinates stay evenly spaced, so each cell shows an equal
	/// share of the texture at its own size. Both scale arrays need at least dicex and dicey
	/// entries.
	/// </summary>
	public static GKObject CreateSprite(this GKObject gk, Material material, int width, int height, Anchor anchor, int dicex, int dicey, float[] diceXScale, float[] diceYScale)
	{
		int resolutionIndex						= GKResolutionManager.resolution;
		
		GKObjectResolutionsInfo resolution		= new GKObjectResolutionsInfo();
		gk.info.resolutions[resolutionIndex]	= resolution;
		
		resolution.materials					= new Material[]{material};
		resolution.vertices						= new Vector3[(dicex+1)*(dicey+1)];
		resolution.uv							= new Vector2[resolution.vertices.Length];
		// Two triangles per cell plus two leading entries. For example, a 2 by 1 grid has 6
		// vertices and 14 indices.
		resolution.triangles					= new int[(dicex*dicey)*3*2 + 2];
		
		float w									= 0;
		float h									= 0;
		
		// Total size is the sum of the cell sizes, where each cell's base is the pixel size
		// divided evenly among the cells. With width 200, dicex 2 and scales 1 and 3, the columns
		// are 1 and 3 units wide, so w = 4 while uv stays 0, 0.5, 1.
		for (int i=0; i<dicex; i++) w+=diceXScale[i]*width/dicex/100f;
		for (int i=0; i<dicey; i++) h+=diceYScale[i]*height/dicey/100f;
		
		// The anchor chooses which point of the mesh sits at the object's origin. BotLeft puts the
		// bottom-left corner there; the Top values shift the mesh down by its full height. The
		// default before the switch matches MidCenter.
		Vector3 anchorpos						= new Vector3(-w/2,-h/2);
		switch (anchor)
		{
			case Anchor.BotLeft: 	anchorpos = new Vector3(   0,   0);
				break;
			case Anchor.BotRight:	anchorpos = new Vector3(  -w,   0);
				break;
			case Anchor.BotCenter:	anchorpos = new Vector3(-w/2,   0);
				break;
			case Anchor.MidLeft: 	anchorpos = new Vector3(   0, -h/2);
				break;
			case Anchor.MidRight:	anchorpos = new Vector3(  -w, -h/2);
				break;
			case Anchor.MidCenter:	anchorpos = new Vector3(-w/2, -h/2);
				break;
			case Anchor.TopLeft:	anchorpos = new Vector3(   0, -h  );
				break;
			case Anchor.TopRight:	anchorpos = new Vector3(  -w, -h  );
				break;
			case Anchor.TopCenter:	anchorpos = new Vector3(-w/2, -h  );
				break;
		}
		// Offsets are rounded to 0.01 units, which is one pixel at 100 per unit.
		anchorpos.x						= Mathf.Round(anchorpos.x*100f)/100f;
		anchorpos.y						= Mathf.Round(anchorpos.y*100f)/100f;
		
		int ii							= 0;
		// Cell indices are written from slot 2, after the two leading entries set just below.
		int iii							= 2;
		resolution.triangles[0]			= 1;
		resolution.triangles[1]			= resolution.triangles.Length-2;

		float gradientY=0, uvY=0;
		for (int y=0; y<=dicey; y++)
		{
			float gradientX=0, uvX=0;
			for (int x=0; x<=dicex; x++)
			{
				// Vertices are laid out row by row from the bottom, so vertex ii has its right
				// neighbour at ii+1 and the vertex above it at ii+dicex+1.
				resolution.vertices[ii]		= new Vector3(gradientX, gradientY) + anchorpos;
				resolution.uv[ii]			= new Vector2(uvX, uvY);
				
				// Cells are emitted only from each cell's bottom-left vertex, as two triangles
				// over ii, ii+1, ii+dicex+1 and ii+dicex+2. The last column and row only close
				// cells.
				if (x!=dicex && y!=dicey)
				{
					resolution.triangles[iii++]= (ii+1);
					resolution.triangles[iii++]= (ii);
					resolution.triangles[iii++]= (ii+dicex+1);
					
					resolution.triangles[iii++]= (ii+dicex+2);
					resolution.triangles[iii++]= (ii+1);
					resolution.triangles[iii++]= (ii+dicex+1);
				}
				
				ii++;
				// Position and uv advance only between columns, so the last vertex of a row lands
				// exactly on the right edge.
				if (x!=dicex)
				{
					gradientX+=diceXScale[x]*width/dicex/100f;
					uvX+=1f/dicex;
				}
			}

			if (y!=dicey)
			{
				gradientY+=diceYScale[y]*height/dicey/100f;
				uvY+=1f/dicey;
			}
		}
		
		gk.SetResolution(resolutionIndex);
		return gk;
	}
	
	/// <summary>
	/// Cached root, found by name or created once, and kept across scene loads.
	/// </summary>
	static GameObject gameKitGO = null;

    /// <summary>
    /// Returns the single instance of T on the GameKit root, adding it only if it is missing, so
    /// repeated calls give the same component.
    /// </summary>
    public static T AddComponent<T>() where T : Behaviour
    {
        if (gameKitGO == null)
        {
            // GameObject.Find returns only active objects. If none named GameKit is found, a new
            // root is created and marked to survive scene loads.
            gameKitGO   = GameObject.Find("GameKit");
            if (gameKitGO == null)
            {
                gameKitGO                   = new GameObject("GameKit");
                Object.DontDestroyOnLoad(gameKitGO);
            }
        }
				
		T t      = gameKitGO.GetComponent<T>();
		if (t == null)
		{
	        t   = gameKitGO.AddComponent<T>();
		}
		
        return t;
    }

    /// <summary>
    /// Works like the other overload, but T lives on an object with the given name. If such an
    /// object is found anywhere in the scene, it is used where it is; otherwise a new one is made
    /// under the root and kept across scene loads.
    /// </summary>
    public static T AddComponent<T>(string name) where T : Behaviour
    {
        if (gameKitGO == null)
        {
            gameKitGO   = GameObject.Find("GameKit");
            if (gameKitGO == null)
            {
                gameKitGO                   = new GameObject("GameKit");
                Object.DontDestroyOnLoad(gameKitGO);
            }
        }
		
        GameObject go      = GameObject.Find(name);
	    if (go == null)
		{
			go=  new GameObject(name);
			go.transform.parent = gameKitGO.transform;
            Object.DontDestroyOnLoad(go);
		}
		
		T t      = go.GetComponent<T>();
		if (t == null)
		{
	        t   = go.AddComponent<T>();
		}
		
        return t;
    }
}
