/*
 * Runs one jigsaw puzzle session in Unity. It builds piece meshes, shared materials, shadows and
 * trigger colliders from a mask and an image, keeps a linked ordering that sets each piece group's
 * depth, and saves or restores piece positions, angles and groups through Prefs under a key built
 * from the game id. Enter expects image, mask, imageWidth and imageHeight to be set already. It
 * calls Init, then either randomizes the pieces or calls Load, and Load may end in Completed for a
 * puzzle that was already solved. Exit saves first, then stops tweens and destroys every piece and
 * material through RemoveAll. Completed animates the board, then shows the shine sprite and
 * reports the result through winCallback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Jigsaw : MonoBehaviour
{
	/// <summary>
	/// Depth gap between consecutive entries of sortedPieces in SortPieces. For example, 1000
	/// entries spread over z from 0 down to -0.00999.
	/// </summary>
	public const float PIECES_SORT_STEP = 0.00001f;
	public const int PIECE_LAYER = 8;
	
	/// <summary>
	/// Assigned in Awake. UpdateBounds reads the mask through it rather than through this.
	/// </summary>
	public static Jigsaw instance;
	
	public enum PanelType { None, Vertical, Horizontal }

	/// <summary>
	/// Awake sets this from PlayerPrefs. A stored 0, or no stored value, gives Horizontal and any
	/// other number gives Vertical, so None is never chosen there.
	/// </summary>
	[NonSerialized]
	public PanelType panelType = PanelType.Horizontal;
	
	[NonSerialized]
	public bool snapToBoard = true;

    public JigsawTouchManager touchManager;

    public Shader pieceShader;
	public Shader clippedPieceShader;
	public Shader shadowShader;
	public Material imageMaterial;
	public Material shineMaterial;
	public Material pieceShineMaterial;
	

	public Transform board;
	public Transform imageBackground;
	public Camera jigsawCamera;
	
	[NonSerialized]
	public Texture2D image;
	[NonSerialized]
	public JigsawMask mask;
	[NonSerialized]
	public int imageWidth;
	[NonSerialized]
	public int imageHeight;
	
	/// <summary>
	/// Receives the rounded seconds spent, whether the finish was the fast restore path, and the
	/// finish time rebuilt from stored ticks.
	/// </summary>
	public System.Action<int, bool, DateTime> winCallback;
	
	public GKMusic previewMusic;
	public JigsawTimer timer;
	
	public AudioClip rotateSound;
	public AudioClip[] touchSounds;
	public AudioClip[] fallSounds;
	public AudioClip[] matchSounds;
	
	public float connectAngle = 45;
	public float connectDistance = 1.0f;
	
	[NonSerialized]
	public bool paused;
	[NonSerialized]
	public bool finished;
	
	/// <summary>
	/// World-space rectangle centred on the origin, recomputed by UpdateBounds from the mask size
	/// and the zoom/pan state.
	/// </summary>
	[NonSerialized]
	public Rect bounds;
	[NonSerialized]
	public JigsawPanel panel;
	[NonSerialized]
	public bool isPortrait;
	/// <summary>
	/// Used both in the Prefs key "save-"+gameId and to find the matching entry in SavedGames.
	/// </summary>
	[NonSerialized]
	string gameId;

	/// <summary>
	/// Write-only. It fades the image layer's _ImageAlpha to 0.6 or to 0 over 0.4 s. When gkImage
	/// is still inactive, both alphas are zeroed before it is activated, so the first fade starts
	/// from nothing. Stopping the tag first lets a new request replace a running fade, starting
	/// from the alpha that fade had reached.
	/// </summary>
	public bool previewImage {
		set {
			if(gkImage!=null) {
				if(!gkImage.gameObject.activeSelf) {
					imageMaterial.SetFloat("_ImageAlpha",0);
					imageMaterial.SetFloat("_MaskAlpha",0);
					gkImage.gameObject.SetActive(true);
				}
				// Runs at tween start and at completion. The renderer stays on while showing, or
				// while either alpha is above zero, so hiding the image when the mask alpha is
				// also 0 turns it off once the fade ends.
				System.Action onEvent=()=>{ gkImage.renderer.enabled=value || !(imageMaterial.GetFloat("_ImageAlpha")+imageMaterial.GetFloat("_MaskAlpha")==0); };
				GKTween.Stop("jigsaw-preview-image");
				GKTween.Value(0.4f,0).From(imageMaterial.GetFloat("_ImageAlpha")).To(value ? 0.6f : 0).Tags("jigsaw-game","jigsaw-preview-image").OnUpdate(x=>imageMaterial.SetFloat("_ImageAlpha",x)).OnStart(onEvent).OnComplete(onEvent).Start();
			}
		}
	}
	
	/// <summary>
	/// Same scheme as previewImage, driving _MaskAlpha toward 0.4 or 0 under its own tag, so the
	/// image and mask fades run independently.
	/// </summary>
	public bool previewMask {
		set {
			if(gkImage!=null) {
				if(!gkImage.gameObject.activeSelf) {
					imageMaterial.SetFloat("_ImageAlpha",0);
					imageMaterial.SetFloat("_MaskAlpha",0);
					gkImage.gameObject.SetActive(true);
				}
				System.Action onEvent=()=>{ gkImage.renderer.enabled=value || !(imageMaterial.GetFloat("_ImageAlpha")+imageMaterial.GetFloat("_MaskAlpha")==0); };
				GKTween.Stop("jigsaw-preview-mask");
				GKTween.Value(0.4f,0).From(imageMaterial.GetFloat("_MaskAlpha")).To(value ? 0.4f : 0).Tags("jigsaw-game","jigsaw-preview-mask").OnUpdate(x=>imageMaterial.SetFloat("_MaskAlpha",x)).OnStart(onEvent).OnComplete(onEvent).Start();
			}
		}
	}
	
	void Awake() {
		instance = this;
		panelType = PlayerPrefs.GetInt("jigsaw-panel-type", 0) == 0 ? PanelType.Horizontal : PanelType.Vertical;
	}
	
	[NonSerialized]
	public Piece[] pieces;
	/// <summary>
	/// Order that SortPieces turns into depth. The first entry gets z 0 and each later entry a step
	/// lower.
	/// </summary>
	[NonSerialized]
	public LinkedList<Piece> sortedPieces;
	/// <summary>
	/// Scratch flags indexed by piece index. SortPieces clears them so that each group is placed
	/// only once per pass.
	/// </summary>
	bool[] alreadySorted;
	[NonSerialized]
	Material[] pieceMaterials;
	[NonSerialized]
	Material[] clippedPieceMaterials;
	[NonSerialized]
	Material[] shadowMaterials;
	[NonSerialized]
	Material[] shineMaterials;
	[NonSerialized]
	Material gkImageMaterial;
	[NonSerialized]
	public GKObject gkImage;
	[NonSerialized]
	public GKObject gkShine;
	
	[NonSerialized]
	public bool autorotate = false;
	/// <summary>
	/// Persisted in the extra trailing record that Save writes and Load reads back.
	/// </summary>
	[NonSerialized]
	public int usedHelpers = 0;
	

	/// <summary>
	/// With restart, pieces are randomized without reading the save. With isNewGame and no restart,
	/// only Init runs here. Otherwise the saved state is loaded and the continuation decides what
	/// comes next.
	/// </summary>
	public void Enter(string gameId, bool restart=false, bool isNewGame=false) {
		this.gameId = gameId;
		paused = false;
		finished = false;
		Init(image, mask);
		if(restart) {
			JigsawRandomizePieces.RandomizePieces(this);
		}
		else
		if(!isNewGame) {
			Load((bool loaded,bool won)=> {
				// When the edges helper is on and the game is not won, any edge piece still
				// unplaced or on the panel means non-edge pieces are shrunk to zero in x and y and
				// deactivated, so only the border is shown until it is done.
				if(!won && GamePrefs.edgesHelper) {
					bool edges_desolved=true;
					for(int i=0;i<pieces.Length;i++) {
						if(pieces[i].isEdge)
							if(!pieces[i].placed || pieces[i].onPanel) {
								edges_desolved=false;
								break;
							}
					}
					if(!edges_desolved) {
						for(int i=0;i<pieces.Length;i++) {
							if(!pieces[i].isEdge) {
								pieces[i].tr.localScale=new Vector3(0, 0, pieces[i].tr.localScale.z);
								pieces[i].gameObject.SetActive(false);
							}
						}
					}
				}
				UpdatePiecesLeft();
				// No save found: the pieces are scattered, and 0.75 s later the panel opens. With
				// a save, touches come back after 0.1 s, and the panel opens only when the game is
				// not already won.
				if(!loaded)
					JigsawRandomizePieces.RandomizePieces(this,()=> {
						UpdatePiecesLeft();
						if(panel!=null) this.Delay(0.75f,panel.Open).Tags("jigsaw-game").Start();
					});
				else
					// Time to load textures and set positions
					this.Delay(0.1f, ()=> {
						GKTouchManager.EnableAllTouches();
						if(panel!=null && !won) this.Delay(0.75f,panel.Open).Tags("jigsaw-game").Start();
					}).Start();
			});
		}
	}
	
	/// <summary>
	/// Save runs before RemoveAll because it reads the pieces that RemoveAll destroys. Because
	/// startTime holds the time loaded at entry, only this session's seconds are added to the
	/// totals.
	/// </summary>
	public void Exit() {
		Save();
		GKTween.Stop("jigsaw-game");
		GKTween.Stop(transform);
		RemoveAll();
		pieces=null;
		if(panel!=null) {
			panel.isActive=false;
			panel.pieces=null;
		}
		GamePrefs.todaySeconds+=(int)(timer.time-timer.startTime);
		GamePrefs.totalSeconds+=(int)(timer.time-timer.startTime);
	}
	
	/// <summary>
	/// The image sprite is destroyed and cleared before the pieces check, so that happens even when
	/// there are no pieces. Tweens for each piece are stopped by the names built from its group's
	/// main piece index before the object goes.
	/// </summary>
	public void RemoveAll() {
		Destroy(gkImage.gameObject);
		gkImage=null;
		imageMaterial.SetTexture("_MaskTex",null);
		if(pieces==null) return;
		for(int i=0;i<pieces.Length;i++) {
			GKTween.Stop("rotate-"+pieces[i].mainPiece.index, "move-z-"+pieces[i].mainPiece.index);
			GKTween.Stop(pieces[i]);
			GKTween.Stop(pieces[i].shadow);
			Destroy(pieces[i].gameObject);
		}
		foreach(var material in pieceMaterials) Destroy(material);
		foreach(var material in clippedPieceMaterials) Destroy(material);
		foreach(var material in shadowMaterials) Destroy(material);
		foreach(var material in shineMaterials) Destroy(material);
		pieceMaterials=null;
		shadowMaterials=null;
		clippedPieceMaterials=null;
		shineMaterials=null;
		if(gkShine!=null) {
			GKTween.Stop(gkShine);
			Destroy(gkShine.gameObject);
			shineMaterial.mainTexture=null;
			gkShine=null;
		}
	}
	
	/// <summary>
	/// Without zoom/pan, the mask's pixel size at 100 pixels per unit gives a centred rectangle. A
	/// 1024x768 mask, for example, gives Rect(-5.12, -3.84, 10.24, 7.68).
	/// </summary>
	public void UpdateBounds() {
		if(!touchManager.zoomPanEnabled) {
			bounds=new Rect(-mask.width/200.0f,-mask.height/200.0f, mask.width/100.0f,mask.height/100.0f);
		}
		else {
			// Minimum zoom is 0.2 for masks 2048 or more wide, 0.3 from 1500, and 0.4 below that.
			touchManager.zoomLowLimit = instance.mask.width >= 2048 ? 0.2f : instance.mask.width >= 1500 ? 0.3f : 0.4f;
			
			if(touchManager.zoomPanEnabled && !touchManager.zoomPanLocked) {
				// With free panning, fixed larger rectangles replace the image-sized one, and the
				// larger one applies from a mask width of 1500.
				bounds = mask.width < 1500 ? new Rect(-24,-20,48,40) :
											 new Rect(-32,-26,64,52);
			}
			else bounds = new Rect(-mask.width/200.0f,-mask.height/200.0f, mask.width/100.0f,mask.height/100.0f);
			GameWindow.instance.gameUI.UpdateZoomControl();
		}	
	}

	/// <summary>
	/// Builds or rebuilds the full-image sprite behind the pieces. When it is visible and one
	/// already exists, the current preview fades out first: the image when changeImage is true, the
	/// mask otherwise. After 0.4 s, matching that fade, onFade receives the create step so it can
	/// run it at its own moment.
	/// </summary>
	public void CreateImage(bool visible=false,bool changeImage = true,Action<Action> onFade=null,Action onComplete=null) {
		Action create=()=> {
			isPortrait=imageWidth<imageHeight;
			var material=imageMaterial;
			if(gkImage!=null) {
				Destroy(gkImage.gameObject);
			}
			else {
				// A first-time image starts with both alphas at zero so the preview setters below
				// fade in from nothing.
				material.SetFloat("_ImageAlpha",0);
				material.SetFloat("_MaskAlpha",0);
			}
			gkImage=GameKit.CreateSprite(GameKit.CreateObject(this.board,"image",PIECE_LAYER),material,mask.width,mask.height,(resInfo)=> {
				// Portrait images sample the texture with (u,v) mapped to (1-v,u), turning it by a
				// quarter turn. The unturned coordinates are kept in uv1.
				if(isPortrait) {
					resInfo.uv1=new Vector2[resInfo.uv.Length];
					for(int i=0;i<resInfo.uv.Length;i++) {
						resInfo.uv1[i]=resInfo.uv[i];
					}
					for(int i=0;i<resInfo.uv.Length;i++) {
						Vector2 uv=resInfo.uv[i];
						resInfo.uv[i]=new Vector2(1.0f-uv.y,uv.x);
					}
				}
			});
			// Placed at z 0.01 on the board, just off the 0-and-below range that SortPieces gives
			// pieces.
			gkImage.transform.localPosition=new Vector3(0,0,0.01f);
			gkImage.gameObject.SetActive(visible);
			gkImage.renderer.enabled=visible;
			imageMaterial.mainTexture=image;
			imageMaterial.SetTexture("_MaskTex",mask.maskTexture);
			previewImage=GamePrefs.previewHelper;
			previewMask=visible || GamePrefs.maskHelper;
			if(onComplete!=null) onComplete();
		};

		if(visible && gkImage!=null) {
			if(changeImage) previewImage=false;
			else previewMask=false;
			GKTween.Delay(0.4f,()=> {
				if(onFade!=null)
					onFade(create);
				else
					create();
			}).Start();
		}
		else create();
	}
	
	/// <summary>
	/// Uses its image and mask parameters for materials and meshes. UpdateBounds and CreateImage
	/// still read the fields, which Enter passes in as these same values.
	/// </summary>
	public void Init(Texture2D image, JigsawMask mask) {
		isPortrait=imageWidth<imageHeight;
		if(gkImage==null) CreateImage();
		else {
			previewImage=GamePrefs.previewHelper;
			previewMask=GamePrefs.maskHelper;
		}

		// Shaders run at LOD 450 only when quality is nonzero and the puzzle has fewer than 1200
		// pieces, otherwise at 120.
		pieceShader.maximumLOD = GKResolutionManager.quality != 0 && mask.pieces.Length < 1200 ? 450 : 120;
		clippedPieceShader.maximumLOD = GKResolutionManager.quality != 0 && mask.pieces.Length < 1200 ? 450 : 120;
		shadowShader.maximumLOD = GKResolutionManager.quality != 0 && mask.pieces.Length < 1200 ? 450 : 120;

		// Create materials
		pieceMaterials=new Material[mask.atlasTextures.Length];
		clippedPieceMaterials=new Material[mask.atlasTextures.Length];
		shineMaterials=new Material[mask.atlasTextures.Length];
		
		for(int i=0;i<mask.atlasTextures.Length;i++) {
			var material=new Material(pieceShader);
			material.mainTexture=image;
			material.SetTexture("_Atlas",mask.atlasTextures[i]);
			material.SetTexture("_Bumpmap",mask.bumpmapTextures[i]);
			pieceMaterials[i]=material;

			material=new Material(clippedPieceShader);
			material.mainTexture=image;
			material.SetTexture("_Atlas",mask.atlasTextures[i]);
			material.SetTexture("_Bumpmap",mask.bumpmapTextures[i]);
			// Starting clip rectangle. SetClipping later overwrites it on every clipped material.
			material.SetVector("_ClipRect",new Vector4(0,0,10.24f,7.68f));
			clippedPieceMaterials[i]=material;

			material=new Material(pieceShineMaterial);
			material.mainTexture=mask.atlasTextures[i];
			shineMaterials[i]=material;
		}

		shadowMaterials=Array.ConvertAll(mask.shadowTextures,input=>new Material(shadowShader) { mainTexture=input });

		// Create pieces

		Func<string,Mesh,Material,Transform,GameObject> CreateChild=(name,mesh,material,parent)=> {
			var child=new GameObject(name);
			child.layer=PIECE_LAYER;
			var meshFilter=child.AddComponent<MeshFilter>();
			meshFilter.sharedMesh=mesh;
			var meshRenderer=child.AddComponent<MeshRenderer>();
			meshRenderer.sharedMaterial=material;
			var child_tr=child.transform;
			child_tr.parent=parent;
			child_tr.localScale=Vector3.one;
			return child;
		};

		pieces=new Piece[mask.pieces.Length];
		for(int i=0;i<mask.pieces.Length;i++) {
			JigsawMaskPiece maskPiece=mask.pieces[i];
			// A duplicate borrows shape data from its source: vertices, triangles, uv1, atlas and
			// shadow. Its uv, centre, size and neighbors still come from its own entry, so the
			// same shape shows a different part of the image.
			if(maskPiece.dupIndex>=0) maskPiece=mask.pieces[maskPiece.dupIndex];
			Vector2[] uv;
			if(isPortrait) {
				Vector2[] mpuv=mask.pieces[i].uv;
				uv=new Vector2[mpuv.Length];
				for(int j=0;j<mpuv.Length;j++) {
					Vector2 uv2=mpuv[j];
					uv[j]=new Vector2(1.0f-uv2.y, uv2.x);
				}
			}
			else uv=mask.pieces[i].uv;
			var mesh=new Mesh();
			mesh.vertices=maskPiece.vertices;
			mesh.uv=uv;
			mesh.uv1=maskPiece.uv1;
			mesh.triangles=maskPiece.triangles;
			mesh.RecalculateBounds();

			var parentObject=CreateChild(i.ToString(), mesh, pieceMaterials[maskPiece.atlasIndex], board);
			
			var piece=parentObject.AddComponent<Piece>();
			piece.jigsaw=this;
			pieces[i]=piece;
			piece.material=pieceMaterials[maskPiece.atlasIndex];
			piece.clippedMaterial=clippedPieceMaterials[maskPiece.atlasIndex];
			piece.pieceMesh=mesh;
			piece.index=i;
			piece.order=i;
			piece.cx=mask.pieces[i].cx;
			piece.cy=mask.pieces[i].cy;
			piece.width=mask.pieces[i].w;
			piece.height=mask.pieces[i].h;
			piece.shineMaterial=shineMaterials[maskPiece.atlasIndex];
			piece.opaqueData=maskPiece.opaqueData;

			// Create connectedPieces
			piece.connectedPieces=new List<Piece>(4);
			// Every piece starts as a group of one. The list, the per-index flag array and
			// mainPiece describe the group, and Load later makes all members share one list and
			// one array.
			piece.connectedPieces.Add(piece);
			piece.connectedPiecesField=new bool[mask.pieces.Length];
			piece.connectedPiecesField[piece.index]=true;
			piece.mainPiece=piece;

			piece.tr=parentObject.transform;
			// cx and cy are mask pixels, so dividing by 100 puts the piece at its solved spot in
			// world units.
			piece.SetXYandAngle(piece.cx/100.0f, piece.cy/100.0f, 0);

			if(piece.opaqueData!=null && piece.opaqueData.Length>2) {
				// The first two bytes multiplied give a bit count, rounded up to whole bytes, and
				// RGB bytes follow. For example, 10 and 10 give 100 bits, 13 bytes, so the colour
				// starts at index 15.
				int opaqueDataIndex=2+((piece.opaqueData[0]*piece.opaqueData[1]+7)>>3);
				if(piece.opaqueData.Length>opaqueDataIndex) {
					piece.pieceColor=new Color32(piece.opaqueData[opaqueDataIndex+0], piece.opaqueData[opaqueDataIndex+1], piece.opaqueData[opaqueDataIndex+2], 255);
				}
			}

			// Create slice
			if(GKResolutionManager.quality!=0 && pieces.Length<1000) {
				mesh=new Mesh();
				mesh.vertices=maskPiece.vertices;
				mesh.uv=uv;
				mesh.uv1=maskPiece.uv1;
				mesh.triangles=maskPiece.triangles;
				var colors=new Color32[4];
				for(int j=0;j<colors.Length;j++) colors[j]=new Color32(0,0,0x3f,0xff);
				mesh.colors32=colors;
				mesh.RecalculateBounds();
				piece.sliceMesh=mesh;
				var slice=CreateChild("slice",mesh,pieceMaterials[maskPiece.atlasIndex],piece.tr).transform;
				// This offset is half of PIECES_SORT_STEP, so the slice stays between its own
				// piece and the next depth level.
				slice.localPosition=new Vector3(0,0,0.000005f);
				piece.slice=slice;
			}

			// Create shadow
			mesh=new Mesh();
			mesh.vertices=maskPiece.shadowVertices;
			mesh.uv=maskPiece.shadowUv;
			mesh.triangles=maskPiece.triangles;
			mesh.RecalculateBounds();

			piece.shadow=CreateChild("shadow", mesh, shadowMaterials[maskPiece.shadowIndex], piece.tr).transform;
			piece.shadow.localPosition=new Vector3(0,0,0.1f);
		
			piece.shadowMesh=mesh;
			// Unity fits the new box to the mesh bounds, which is then enlarged by 25%. maxRadius
			// is half the diagonal of the enlarged box, and its square is cached.
			var collider=parentObject.AddComponent<BoxCollider>();
			collider.size*=1.25f;
			collider.isTrigger=true;
			piece.colliderCenter=collider.center;
			piece.colliderSize=collider.size;
			piece.maxRadius=new Vector2(collider.size.x/2, collider.size.y/2).magnitude;
			piece.sqrMaxRadius=piece.maxRadius*piece.maxRadius;
			parentObject.tag="piece";
		}
		
		for(int i=0;i<pieces.Length;i++) {
			Piece piece=pieces[i];
			piece.neighbors=new Piece[mask.pieces[i].neighbors.Length];
			for(int j=0;j<piece.neighbors.Length;j++) {
				piece.neighbors[j]=pieces[mask.pieces[i].neighbors[j]];
			}
			// A piece counts as an edge when its box comes within 12 pixels of the mask border.
			// For a 1024-wide mask, a left edge means cx - w/2 < -500.
			var edge_l=(piece.cx-piece.width/2)<(-mask.width/2)+12;
			var edge_r=(piece.cx+piece.width/2)>(mask.width/2)-12;
			var edge_d=(piece.cy-piece.height/2)<(-mask.height/2)+12;
			var edge_u=(piece.cy+piece.height/2)>(mask.height/2)-12;
			piece.isEdge=edge_l || edge_r || edge_d || edge_u;
		}
		
		// The order starts by piece index and is rebuilt on every Init.
		sortedPieces=new LinkedList<Piece>();
		foreach(var piece in pieces) {
			sortedPieces.AddLast(piece);
		}
		alreadySorted=new bool[pieces.Length];
		SortPieces();
		
		timer.time=0;
		timer.startTime=0;
		imageBackground.localScale=new Vector3(mask.width/2048.0f,mask.height/1536.0f,1);
		timer.Init(0);
		touchManager.UpdatePickHeight();
		UpdateBounds();
	}
	
	/// <summary>
	/// Walks sortedPieces, lowering z by one step per entry even for skipped entries. The first
	/// member met from a group sets the same z on the whole group, and later members are skipped.
	/// For example, with A, B, C where A and C are joined, A and C get 0 and B gets -0.00001.
	/// Pieces on the panel or at z ≤ -0.1 keep their depth.
	/// </summary>
	public void SortPieces() {
		Array.Clear(alreadySorted,0,pieces.Length);
		
		var z=0.0f;
		foreach(var piece in sortedPieces) {
			if(!piece.onPanel && piece.position.z>-0.1f) {
				if(!alreadySorted[piece.index]) piece.connectedPieces.ForEach((pc)=> {
					pc.SetZ(z);
					alreadySorted[pc.index]=true;
				});
			}
			z-=PIECES_SORT_STEP;
		}
	}
	
	/// <summary>
	/// Does nothing before Init has built the materials, or after RemoveAll.
	/// </summary>
	public void SetClipping(Vector4 clipping) {
		if(clippedPieceMaterials!=null) {
			foreach(var material in clippedPieceMaterials) {
				material.SetVector("_ClipRect",clipping);
			}
		}
	}

	[Serializable]
	public class PieceData {
		public int index;
		public int x,y;
		public int angle;
		public bool placed;
		public int[] connectedPieces;
	}
	
	[Serializable]
	public class GameData {
		public string imageid;
		public string maskid;
		public int timeSpent;
		public long finishedAt;
		public PieceData[] pieces;
	}
	
	/// <summary>
	/// Returns null when no pieces exist. Otherwise it writes under "save-"+gameId and copies
	/// progress into the matching SavedGames entry. SavedGames.Commit runs even if no entry
	/// matched.
	/// </summary>
	public GameData Save() {
		if (pieces == null){
			return null;
		}
		var gd=new GameData();
		gd.timeSpent=Mathf.RoundToInt(timer.time);
		// A finished game keeps the finish time its saved game holds; one finished just now takes
		// the current time.
		if(finished) gd.finishedAt=GameWindow.instance.savedGame.finishedAt;
		if(finished && gd.finishedAt==0) gd.finishedAt=DateTime.Now.Ticks;
		int placedPieces=0;
		gd.pieces=new PieceData[pieces.Length+1];
		for(int i=0; i<pieces.Length; i++) {
			Piece piece=pieces[i];
			var pd=new PieceData();
			pd.index=piece.index;
			// Positions are stored as integers in thousandths and angles in tenths of a degree.
			// For example, x = 1.2346 is saved as 1235 and restored as 1.235.
			pd.x=Mathf.RoundToInt(piece.position.x*1000);
			pd.y=Mathf.RoundToInt(piece.position.y*1000);
			pd.angle=Mathf.RoundToInt(piece.angle*10);
			// Load lets only the piece whose index comes first in this list rebuild the group, so
			// the list order matters.
			pd.connectedPieces=Array.ConvertAll(piece.connectedPieces.ToArray(),input=>input.index);
			pd.placed=piece.placed;
			gd.pieces[i]=pd;
			if(piece.placed)
				placedPieces++;
		}
		// An extra trailing record with index -2 carries usedHelpers in x. Load reads any
		// records past the piece count and only accepts this marker, so the array is always one
		// longer than the piece list.
		gd.pieces[pieces.Length]=new PieceData { index=-2,  x=usedHelpers };
		new Prefs("save-"+gameId,(prefs)=> {
			prefs.Set("gamedata",gd);
			prefs.Save();
		});

		// Update saved game info
		foreach(var savedGame in SavedGames.GetSavedGames(false)) {
			if(savedGame.gameId!=gameId) continue;
			savedGame.imageNid=GameWindow.instance.savedGame.imageNid;
			savedGame.imageIndex=GameWindow.instance.savedGame.imageIndex;
			savedGame.maskNid=GameWindow.instance.savedGame.maskNid;
			savedGame.maskIndex=GameWindow.instance.savedGame.maskIndex;
			savedGame.progress=UpdatePiecesLeft();
			savedGame.time=Mathf.RoundToInt(timer.time);
			savedGame.finished=finished;
			savedGame.finishedAt=gd.finishedAt;
			break;
		}
		SavedGames.Commit();
		
		return gd;
	}
	
	/// <summary>
	/// Calls back with (loaded, won). A missing save gives (false, false) and leaves the timer
	/// untouched.
	/// </summary>
	public void Load(Action<bool,bool> onComplete) {
		usedHelpers=0;
		new Prefs("save-"+gameId,(prefs)=> {
			GameData gd=prefs.Get<GameData>("gamedata",null);
			if(gd==null) {
				onComplete(false,false);
				return;
			}
			timer.time=gd.timeSpent;
			// startTime equals the restored time, so Exit counts only seconds played after this
			// load.
			timer.startTime=gd.timeSpent;
			for(int i=0;i<pieces.Length;i++) {
				PieceData pd=gd.pieces[i];
				Piece piece=pieces[i];
				piece.placed=pd.placed;
				if(piece.placed) piece.Send2Back();
				// Only the first-listed piece rebuilds its group. Every member then shares that
				// list and flag array and points mainPiece at it.
				if(piece.index==pd.connectedPieces[0]) {
					piece.connectedPiecesField=new bool[pieces.Length];
					piece.connectedPieces=new List<Piece>(Array.ConvertAll(pd.connectedPieces,input=>pieces[input]));
					piece.connectedPieces.ForEach(pc=> {
						piece.connectedPiecesField[pc.index]=true;
						pc.mainPiece=piece;
						pc.connectedPieces=piece.connectedPieces;
						pc.connectedPiecesField=piece.connectedPiecesField;
					});
				}
				piece.angle=999;
				piece.SetXYandAngle(pd.x/1000.0f,pd.y/1000.0f,pd.angle/10.0f);
			}
			// Records past the piece count are read, and only the -2 marker is used.
			for(int i=pieces.Length;i<gd.pieces.Length;i++) {
				var pd=gd.pieces[i];
				if(pd.index==-2)
					usedHelpers=pd.x;
			}
			// The game counts as won when every group contains piece 0, meaning one group, or when
			// every piece is placed. The saved data then goes to Completed so its finish time is
			// kept.
			bool all_connected=true;
			bool all_placed=true;
			for(int i=0;i<pieces.Length;i++) {
				all_connected&=pieces[i].connectedPieces.Contains(pieces[0]);
				all_placed&=pieces[i].placed;
			}
			if(all_connected || all_placed) {
				Completed(true,gd);
			}
			onComplete(true,all_connected || all_placed);
		});
	}
	
	/// <summary>
	/// The percentage is rounded down by integer division: 7 of 9 placed gives 77. It also clears
	/// alreadySorted and sets timer.piecesLeft.
	/// </summary>
	public int UpdatePiecesLeft() {
		Array.Clear(alreadySorted,0,pieces.Length);
		int placedPieces=0;
		foreach(var piece in pieces) {
			if(piece.placed) placedPieces++;
		}
		var percent=100*placedPieces/pieces.Length;
		timer.piecesLeft=pieces.Length-placedPieces;
		return percent;
	}
	
	/// <summary>
	/// The sprite is 2 pixels smaller than the mask and sits at z -0.01. userData holds the current
	/// _ShineTex x-offset as a float, which ToggleShine, HideShine and IsShineVisible read.
	/// </summary>
	public void Shine(Action onComplete=null) {
		shineMaterial.SetTextureOffset("_ShineTex",new Vector2(1.0f,0));
		shineMaterial.mainTexture=image;
		gkShine=GameKit.CreateSprite(GameKit.CreateObject(board,"shine",PIECE_LAYER),shineMaterial,mask.width-2,mask.height-2,(resInfo)=> {
			if(isPortrait) {
				resInfo.uv1=new Vector2[resInfo.uv.Length];
				for(int i=0;i<resInfo.uv.Length;i++) {
					resInfo.uv1[i]=resInfo.uv[i];
				}
				for(int i=0;i<resInfo.uv.Length;i++) {
					Vector2 uv=resInfo.uv[i];
					resInfo.uv[i]=new Vector2(1.0f-uv.y,uv.x);
				}
			}
		});
		gkShine.transform.localPosition=new Vector3(0,0,-0.01f);
		shineMaterial.SetTextureOffset("_ShineTex",new Vector2(1.0f,0));
		gkShine.userData=1.0f;
		if(onComplete!=null) onComplete();
	}
	
	/// <summary>
	/// Tweens the offset linearly over 0.4 s to 0.8 if it is below zero, otherwise to -0.8.
	/// Starting from Shine's 1.0, the first call goes to -0.8 and the next back to 0.8.
	/// </summary>
	public void ToggleShine() {
		GKSounds.PlaySound("end game switch");
		GKTween.Stop(gkShine);
		GKTween.Value(0.4f,0).From((float)(gkShine.userData)).To(((float)(gkShine.userData))<0 ? 0.8f : -0.8f).Target(gkShine).Ease(GKTween.Ease.linear).OnUpdate(v=> {
			shineMaterial.SetTextureOffset("_ShineTex",new Vector2(v,0));
			gkShine.userData=v;
		}).Start();
	}
	
	/// <summary>
	/// Calls back at once when the offset is already past 0.8. Otherwise it tweens to 1 over 0.5 s
	/// and calls back on completion.
	/// </summary>
	public void HideShine(System.Action callback) {
		GKTween.Stop(gkShine);
		if((float)gkShine.userData>0.8f) callback();
		else GKTween.Value(0.5f,0).From((float)(gkShine.userData)).To(1).Target(gkShine).OnUpdate(v=> {
			shineMaterial.SetTextureOffset("_ShineTex",new Vector2(v,0));
			gkShine.userData=v;
		}).OnComplete(callback).Start();
	}
	
	public bool IsShineVisible() {
		return ((float)(gkShine.userData))<0.5f;
	}
	
	/// <summary>
	/// fast is the restore path for an already-won save: no sounds and shorter delays. Piece 0
	/// eases to its solved position and angle 0 over 0.5 s, and the view scales to 934/mask.width,
	/// so a 1868-wide mask gives 0.5.
	/// </summary>
	public void Completed(bool fast=false, GameData gameData=null) {
		if(panelType!=PanelType.None && panel!=null) panel.Hide();

		previewMask=false;
		previewImage=false;
		GameRefs.instance.musicPlayer.Stop();
		AdsPlugins.HideBanner();
		timer.gameObject.SetActive(false);
		GameWindow.instance.gameUI.HideButtons();
		finished=true;
		timer.isActive=false;
		GameWindow.instance.gameUI.isHelpersActive=false;
		GameWindow.checkpointDict["time"] = ((int)timer.time).ToString();
		AdsPlugins.Checkpoint("game completed",GameWindow.checkpointDict);
		GKTouchManager.DisableAllTouches();
		if(!fast) GKSounds.PlaySound("puzzle complete",0.5f);
		var startPos=pieces[0].position;
		Vector3 targetPos=new Vector2(pieces[0].cx, pieces[0].cy)/100.0f;
		var startAngle=pieces[0].angle;
		var targetAngle=0.0f;
		GKTween.Value(0.5f,0).From(0).To(1).OnUpdate(f=>pieces[0].SetPosition((targetPos-startPos)*f+startPos,(targetAngle-startAngle)*f+startAngle)).Start();
		transform.Move(1,0).To(0,0).Start();
		board.Move(1,0).To(0,0).Start();
		transform.Scale(1,0).To(934.0f/mask.width,934.0f/mask.width).Start();
		if(!fast) GKSounds.PlaySound("end game wave",1);
		// After 4 s, or 0.1 s when fast, the shine appears and touches return. The game is saved
		// if no data was given, and winCallback fires 1 s later, or at once when fast.
		this.Delay(fast ? 0.1f : 4.0f,()=> {
			Shine(GKTouchManager.EnableAllTouches);
			if(gameData==null) gameData=Save();
			
			if(winCallback!=null) this.Delay(fast ? 0 : 1,()=> {
				winCallback(gameData.timeSpent,fast, new DateTime(gameData.finishedAt));
			}).Target(transform).Start();
		}).Start();
	}
	
	/// <summary>
	/// Saves whenever the app is paused during an active game.
	/// </summary>
	void OnApplicationPause(bool paused) {
		if(paused && pieces!=null) Save();
	}
}
