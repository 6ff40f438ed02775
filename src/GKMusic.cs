/*
 * Music of a scene object: Play loads audioPath into a GKAudioSource and plays it in a loop, Stop
 * ends it at once and Stop(callback) fades it out first. It is silent while mute or the static
 * globalMute is set; globalMute is kept in PlayerPrefs and applies to every GKMusic that played.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GKMusic : MonoBehaviour {
	static List<GKMusic> played = new List<GKMusic>();

	public string audioPath;
	public new GKAudioSource audio;

	bool _mute;

	public static bool globalMute {
		get { return PlayerPrefs.GetInt("gk-music-mute", 0) == 1; }
		set {
			PlayerPrefs.SetInt("gk-music-mute", value ? 1 : 0);
			foreach (GKMusic m in played) {
				if (m != null) m.mute = m.mute;
			}
		}
	}

	public bool mute {
		get { return _mute; }
		set {
			_mute = value;
			if (audio != null) audio.mute = value || globalMute;
		}
	}

	public void Play() {
		Stop();
		if (!played.Contains(this)) played.Add(this);
		GKAudioSource a = audio = new GKAudioSource();
		a.Load(audioPath, () => {
			// A Stop or another Play before the load finished wins.
			if (audio != a) return;
			a.loop = true;
			a.volume = 1;
			a.mute = mute || globalMute;
			a.Play();
		});
	}

	public void Stop() {
		if (audio != null) audio.Dispose();
		audio = null;
	}

	/// <summary>
	/// Fades the music out over 0.5 seconds, stops it and calls back; at once when nothing plays.
	/// </summary>
	public void Stop(Action callback) {
		GKAudioSource a = audio;
		if (a == null) {
			callback();
			return;
		}
		GKTween.Value(0.5f, 0).From(a.volume).To(0).Target(this).OnUpdate(f => a.volume = f).OnComplete(() => {
			a.Dispose();
			if (audio == a) audio = null;
			callback();
		}).Start();
	}
}
