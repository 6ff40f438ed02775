using System;

using UnityEngine;
using Object = UnityEngine.Object;
using ResType = GKResources.Type;

public class GKAudioSource : IDisposable {
	private static AndroidJavaClass pluginClass;
	private float _volume = 1f;
	private bool _loop;
	private bool _mute;
	private GKResources.Loader loader;
	private AudioClip audioClip;
	private AudioSource audioSource;
	private int audioPlayer = -1;
	
	public GKAudioSource() {
	}
	
	private static GameObject audiosourcesGo = null;

	private AudioSource NewAudioSource() {
		
		if (audiosourcesGo == null) {
			audiosourcesGo = new GameObject("audiosources");

			var go = GameObject.Find("GameKit");
			if (go == null) {
				go = new GameObject("GameKit");
			}

			audiosourcesGo.transform.parent = go.transform;
		}
		
		return audiosourcesGo.AddComponent<AudioSource>();
	}


	public bool isPlaying {
		get {
			if (audioSource != null) {
				return audioSource.isPlaying;
			}
			
			return audioPlayer >= 0 && pluginClass.CallStatic<int>("IsPlaying", audioPlayer) == 1;
		}
	}
	
	public float volume {
		get {
			return _volume;
		}

		set {
			_volume = Mathf.Clamp01(value);

			if (audioSource != null) {
				audioSource.volume = _volume;
			} else if(audioPlayer >= 0) {
				pluginClass.CallStatic("SetVolume", audioPlayer, _mute ? 0 : (int)(_volume * 100));
			}
		}
	}

	public bool loop {
		get {
			return _loop;
		}

		set {
			_loop = value;

			if(audioSource != null) {
				audioSource.loop = loop;
			} else if(audioPlayer >= 0) {
				pluginClass.CallStatic("SetLoop", audioPlayer, _loop ? 1 : 0);
			}
		}
	}
	
	public bool mute {
		get {
			return _mute;
		}

		set {
			_mute = value;

			if(audioSource != null) {
				audioSource.mute = _mute;
			} else if(audioPlayer >= 0) {
				pluginClass.CallStatic("SetVolume", audioPlayer, _mute ? 0 : (int)(_volume * 100));
			}
		}
	}

	public bool isLoaded {
		get {
			return audioClip != null || audioPlayer >= 0;
		}
	}

	public void Load(string path, System.Action onLoad) {
		Unload();
		#if UNITY_ANDROID && !UNITY_EDITOR

		if(pluginClass == null) {
			pluginClass = new AndroidJavaClass("com.gkbinding.GKBinding");
		}
		
		if(path.StartsWith("Assets/")) {
			loader = GKResources.Load(path, ResType.Audio).OnComplete((AudioClip ac)=> {
				audioSource = NewAudioSource();
				audioClip = ac;
				audioSource.clip = ac;
				audioSource.loop = _loop;
				audioSource.volume = _volume;
				audioSource.mute = _mute;

				onLoad();
	        }).Start();

	    } else {
	    	if(path.StartsWith(Application.streamingAssetsPath)) {
				audioPlayer = pluginClass.CallStatic<int>("LoadMusic", 1, path.Substring(Application.streamingAssetsPath.Length).TrimStart('/'));
			} else {
				audioPlayer = pluginClass.CallStatic<int>("LoadMusic", 0, path);
			}

			if (audioPlayer >= 0) {
				onLoad();
			}
	    }

        #else
	        onLoad();
		#endif
	}

	public void Unload() {
		if(loader != null) {
			loader.Unload();
			loader = null;
			audioClip = null;
		}

		if(audioSource != null) {
			Object.Destroy(audioSource);
			audioSource = null;
		}
		
		if(audioPlayer >= 0) {
			pluginClass.CallStatic("Dispose", audioPlayer);
			audioPlayer = -1;
		}
	}
	
	public void Play() {
		if(audioSource != null) {
			audioSource.Play();
		} else if(audioPlayer >= 0) {
			pluginClass.CallStatic("Play", audioPlayer);
		}
	}

	public void Stop() {
		if(audioSource != null) {
			audioSource.Stop();
		} else if(audioPlayer >= 0) {
			pluginClass.CallStatic("Stop", audioPlayer);
		}
	}

	public void Pause() {
		if(audioSource != null) {
			audioSource.Pause();
		} else if(audioPlayer >= 0) {
			pluginClass.CallStatic("Pause", audioPlayer);
		}
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing) {
		Unload();
	}

	~GKAudioSource() {
		if(audioPlayer >= 0) {
			pluginClass.CallStatic("Dispose", audioPlayer);
			audioPlayer = -1;
		}
	}
}
