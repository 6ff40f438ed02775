/*
 * Chooses a layout index from resolutionsData for the running platform and screen, sizes 2D and 3D
 * cameras and a letterboxed viewport to it, and picks a quality level from the graphics device
 * name. State is static so other components read resolution, currentResolution and the device
 * flags. On first use, the resolution getter or setter calls Init, which finds the scene instance
 * and runs Initialize.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GKResolutionManager : MonoBehaviour
{
	public enum Quality
	{
		Low,
		Normal,
		High,
	}

	public static GKResolution currentResolution;
	/// <summary>
	/// -1 means no layout is chosen; UpdateCameras does nothing while it is negative.
	/// </summary>
	public static int _resolution = -1;

	public static GKResolutionManager instance;
	public static float width;
	public static float height;
	public static float dpi;
	public static int screenWidth;
	public static int screenHeight;
	public static bool isRetina;
	public static bool isiOs;
	public static bool isAndroid;
	public static bool isiPhone;
	public static bool isiPad;
	public static bool isiPadRetina;
	public static bool isPlaying;
	public static Quality quality = Quality.High;

	public GKDataResolution resolutionsData;
	public Quality defaultQuality = Quality.High;

	public Camera[] camera2Ds;
	public Camera[] camera3Ds;
	public Camera[] cameraRectUpdate;
	public string[] lowQualityGraphicDevices;
	public string[] normalQualityGraphicDevices;

	public static GKResolution[] resolutions;

	/// <summary>
	/// Current resolution index.
	/// </summary>

	public static int resolution
	{
		get
		{
			if (instance == null)
				Init();
			return _resolution;
		}
		set
		{
			if (instance == null)
				Init();
			_resolution = value;
			// A negative value starts a fresh search in Initialize; any value then updates the
			// cameras.
			if (value < 0)
				instance.Initialize();
			instance.UpdateCameras();
		}
	}

	public static void Init()
	{
		instance = FindObjectOfType(typeof(GKResolutionManager)) as GKResolutionManager;
		if (instance != null)
			instance.Initialize();
		else 
			Debug.LogError("GKResolutionManager instance not found!");
	}

	/// <summary>
	/// Forces a new layout search for the given screen size.
	/// </summary>
	public static void UpdateResolution(int width, int height)
	{
		// Resetting to -1 makes Initialize search again, and because screenWidth is now nonzero
		// the given size is used instead of Screen values. instance must already be set.
		_resolution = -1;
		screenWidth = width;
		screenHeight = height;
		instance.Initialize();
	}

	public void UpdateCameras()
	{
		if (_resolution < 0) return;
		currentResolution = resolutions[_resolution];

		// Layout sizes are in pixels and world units are pixels divided by 100, so 1024x768
		// becomes 10.24 by 7.68.
		width = currentResolution.width / 100f;
		height = currentResolution.height / 100f;
		isRetina = currentResolution.isRetina;
		if (screenWidth == 0)
		{
			screenWidth = Screen.width;
			screenHeight = Screen.height;
		}
		Rect r;
		if (!Application.isEditor || Application.isPlaying)
		{
			// Letterbox to keep the layout aspect: for a 1024x768 layout on a 1280x720 screen,
			// viewWidth is 0.75, giving a centred viewport 960 pixels wide.
			float viewWidth = Mathf.Min(1, (float)screenHeight * (float)currentResolution.width / (currentResolution.height * screenWidth));
			float viewHeight = Mathf.Min(1, (float)screenWidth * (float)currentResolution.height / (currentResolution.width * screenHeight));
			r = new Rect(Mathf.Round(screenWidth * (1 - viewWidth) / 2) / screenWidth, Mathf.Round(screenHeight * (1 - viewHeight) / 2) / screenHeight, Mathf.Round(viewWidth * screenWidth) / screenWidth, Mathf.Round(viewHeight * screenHeight) / screenHeight);
		}
		else
		{
			r = new Rect(0, 0, 1, 1);
		}
		foreach (Camera c in camera2Ds)
		{
			// Orthographic size is half the view height, e.g. 3.84 for 7.68.
			c.orthographicSize = height / 2;
			c.rect = r;
		}
		foreach (Camera c in camera3Ds)
		{
			// Moves each perspective camera back until its vertical field of view spans exactly
			// height; the root term equals cot(fov/2), so fov 60 with height 7.68 gives 3.84 ×
			// 1.732 ≈ 6.65.
			float off = height / 2 * Mathf.Sqrt(1 / Mathf.Pow(Mathf.Sin(0.5f * c.fov * Mathf.PI / 180f), 2) - 1);
			c.transform.localPosition = new Vector3(0, 0, -off);
			c.rect = r;
		}
		foreach (Camera c in cameraRectUpdate)
		{
			c.rect = r;
		}
	}

	void Initialize()
	{
		// In the editor the search below is skipped and the stored index is used.
		resolutions = resolutionsData.resolutions;
		if (!Application.isEditor)
		{
			// Outside the editor, an index already chosen is kept.
			if (_resolution >= 0)
				return;

			// On unlisted platforms this stays -1, whose bits are all set, so the platform mask
			// test accepts any layout with a nonzero mask.
			int platform = -1;
			switch (Application.platform)
			{
				case RuntimePlatform.IPhonePlayer: platform = (int)GKResolution.Platform.iOS; break;
				case RuntimePlatform.Android: platform = (int)GKResolution.Platform.Android; break;
				case RuntimePlatform.OSXPlayer:	platform = (int)GKResolution.Platform.OSX; break;
				case RuntimePlatform.WindowsPlayer:	platform = (int)GKResolution.Platform.Windows; break;
				case RuntimePlatform.FlashPlayer:	platform = (int)GKResolution.Platform.FlashPlayer; break;
				case RuntimePlatform.NaCl: platform = (int)GKResolution.Platform.GoogleNative; break;
				case RuntimePlatform.OSXWebPlayer: 
				case RuntimePlatform.WindowsWebPlayer:
					platform=(int)GKResolution.Platform.WebPlayer;
					break;
			}
			if (screenWidth == 0)
			{
				screenWidth = Screen.width;
				screenHeight = Screen.height;
				// On desktop players and Android the display resolution replaces the window size;
				// if the size is still zero, 1024x768 is assumed.
				if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.Android)
				{
					screenWidth = Screen.currentResolution.width;
					screenHeight = Screen.currentResolution.height;
				}

				if (screenWidth == 0)
				{
					screenWidth = 1024;
					screenHeight = 768;
				}
			}
			int w=screenWidth;
			int h=screenHeight;
			// 1024-wide screens between 560 and 599 high are matched as 1024x580.
			if (w==1024 && h>=560 && h<600) h=580;
            // Three passes: an exact size match, then the closest width among layouts within 0.01
            // of the screen's aspect ratio, then the first isDefault layout. Each pass needs an
            // enabled layout for this platform, and the index can remain -1.
            for (int i = 0; i < resolutions.Length; i++)
            {
                GKResolution r = resolutions[i];
                if (r.enabled && (r.platforms & platform)!=0 && r.width == w && r.height == h)
                {
                    _resolution = i;
                    break;
                }
            }

			if (_resolution < 0)
			{	
				float sRatio = (float)w / (float)h;
				float error = 10f;
				for (int i = 0; i < resolutions.Length; i++)
            	{
                	GKResolution r = resolutions[i];
                	if (r.enabled && (r.platforms & platform)!=0)
					{
						float ratio = (float)r.width / (float)r.height;
						if (sRatio > (ratio - 0.01f) && sRatio < (ratio + 0.01f))
						{
							// Example: a 1280x720 screen scores |1 − 1280/1920| ≈ 0.33 against
							// 1920x1080 and ≈ 0.13 against 1136x640, so 1136x640 wins.
							float e = Mathf.Abs(1 - (float)w / r.width);
							if (_resolution < 0 || e < error)
							{
								error = e;
								_resolution = i;
							}
						}
                	}
            	}
			}
			if (_resolution < 0)
			{
				for (int i = 0; i < resolutions.Length; i++)
					if (resolutions[i].enabled && (resolutions[i].platforms & platform)!=0 && resolutions[i].isDefault)
					{
						_resolution = i;
						break;
					}
			}
                
			
		}
		else if (Application.isPlaying) _resolution = resolution;
		UpdateCameras();
		quality = defaultQuality;
		// Device names are lowercased with spaces removed and list entries match as substrings, so
		// an entry matches only when written that way. A Low match wins, and the Normal list is
		// checked only while quality is High.
		string graphicsDevice = SystemInfo.graphicsDeviceName.Replace(" ", string.Empty).ToLower();
		if (lowQualityGraphicDevices != null)
			foreach (string device in lowQualityGraphicDevices)
				if (graphicsDevice.IndexOf(device) >= 0)
				{
					quality = Quality.Low;
					break;
				}
		if (quality == Quality.High && normalQualityGraphicDevices != null)
			foreach (string device in normalQualityGraphicDevices)
				if (graphicsDevice.IndexOf(device) >= 0)
				{
					quality = Quality.Normal;
					break;
				}
		// Low caps shader LOD at 150 and frame rate at 30; Normal uses 450 and High 650, both at
		// 60 frames.
		Shader.globalMaximumLOD = quality == Quality.Low ? 150 : (quality == Quality.Normal ? 450 : 650);
		Application.targetFrameRate = quality == Quality.Low ? 30 : 60;
		// Without a reported DPI, the screen width divided by 7.75 is used; the result is stored
		// divided by 100.
		dpi = (Screen.dpi == 0 ? screenWidth / 7.75f : Screen.dpi) / 100;
		isiOs = Application.platform == RuntimePlatform.IPhonePlayer;
		// iOS screens with either side under 700 pixels count as iPhone, all others as iPad;
		// iPadRetina needs a width over 1500.
		isiPhone = isiOs && (screenWidth < 700 || screenHeight < 700);
		isiPad = isiOs && !isiPhone;
		isiPadRetina = isiOs && screenWidth > 1500;
		isAndroid = Application.platform == RuntimePlatform.Android;
		isPlaying = !Application.isEditor || Application.isPlaying;
		
		Debug.Log("Resolution: " + (width * 100) + "x" + (height * 100));
	}
}
