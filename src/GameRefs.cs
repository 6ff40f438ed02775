/*
 * Scene singleton holding inspector-assigned windows, materials, textures and templates, read
 * elsewhere through instance, which is set in Awake and so unavailable before this object wakes.
 */
using UnityEngine;

public class GameRefs : MonoBehaviour {

	public static GameRefs instance;
	
	void Awake() {
		instance = this;
	}

	public GKWindow collectionWindow;
	public MusicPlayer musicPlayer;
	public Texture2D collectionMoreButton;
	public Shader AlphaBlendedShader;
	public GameObject background;
	public Texture2D progressImage;
	public GameObject horizontalSwipeBox;
	public Texture2D shapeDefaultImage;
	public Texture2D mainCoverMaskPortrait;
	public GKText categoryLabel;
	public ShapeSelectWindow shapeSelectWindow;
	public GameWindow gameWindow;
	public BundlesWindow bundlesWindow;
	public BundleWindow bundleWindow;
	
	public Material progress;
	public Material mainCoverMaterial;
	
	public GKObject bundleCover;
	public GKObject collectionCover;
	public GKObject collectionPreviewCover;
	public GKObject mainCoverBack;
	public GKObject mainCoverFront;
	public GKObject mainCoverPortraitBack;
	public GKObject mainCoverPortraitFront;
	public GKObject mainCoverLabelBg;
	public GameObject mainCoverProgressLabel;
	public GameObject mainCoverCompletedLabel;
	
	/// <summary>
	/// Moved and filled by GameMisc.ShowInfotext.
	/// </summary>
	public Transform infoBox;
	public GKText infoText;
	
	/// <summary>
	/// ShowInfotext picks one of these by retina.
	/// </summary>
	public Material infoBack1024;
	public Material infoBack2048;
}
