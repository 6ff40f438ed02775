/*
 * Sound effects. A named sound is the AudioClip at Resources "Sounds/<name>". Each clip plays on its
 * own AudioSource on a shared object, after its delay, and the source is removed when the clip has
 * ended. While globalMute is set (kept in PlayerPrefs) nothing plays and null is returned.
 */
using UnityEngine;

public static class GKSounds {
	static GameObject sounds;

	public static bool globalMute {
		get { return PlayerPrefs.GetInt("gk-sounds-mute", 0) == 1; }
		set { PlayerPrefs.SetInt("gk-sounds-mute", value ? 1 : 0); }
	}

	public static AudioSource PlaySound(string name, float delay = 0) {
		return PlayClip(Resources.Load("Sounds/" + name, typeof(AudioClip)) as AudioClip, delay);
	}

	/// <summary>
	/// Plays one of the clips, picked at random.
	/// </summary>
	public static AudioSource PlayClip(AudioClip[] clips, float delay = 0, float volume = 1) {
		return clips == null || clips.Length == 0 ? null : PlayClip(clips[Random.Range(0, clips.Length)], delay, volume);
	}

	public static AudioSource PlayClip(AudioClip clip, float delay = 0, float volume = 1) {
		if (clip == null || globalMute) return null;
		if (sounds == null) {
			sounds = new GameObject("GKSounds");
			Object.DontDestroyOnLoad(sounds);
		}
		AudioSource source = sounds.AddComponent<AudioSource>();
		source.clip = clip;
		source.volume = volume;
		GKTween.Delay(delay, source.Play).Target(source).OnComplete(GKTween.Delay(clip.length, () => Object.Destroy(source)).Target(source)).Start();
		return source;
	}
}
