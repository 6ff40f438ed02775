/*
 * A static front for ad and analytics plugins. A flags mask, pluginsMask, decides which plugins
 * may start. InitPlugin reads the keys a plugin needs from a Hashtable and runs the plugin's
 * callback only when every key is present and non-empty and the plugin's bit is set; each plugin
 * that starts is recorded in enabledPlugins. The DictionaryToString helpers flatten key/value data
 * into one string, using "||" between a key and its value and "|||" between pairs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class AdsPlugins:MonoBehaviour {

	/// <summary>
	/// Each member is a distinct bit, so plugins combine with | and are tested with &amp;.
	/// </summary>
	[Flags]
	public enum Plugins {
		None				= 0,
		Playhaven			= 1 << 0,
		Chartboost			= 1 << 1,
		RevMob				= 1 << 2,
		MobClix				= 1 << 3,
		MoPub				= 1 << 4,
		iAd					= 1 << 5,
		Apsalar				= 1 << 6,
		Testflight			= 1 << 7,
		Flurry				= 1 << 8,
		TapJoy				= 1 << 9,
	}
	
	//You can disable global ads
	public static bool AdsEnabled = true;
		
	//You can disable any plugin in your proyect by setting pluginsMask
	public static Plugins pluginsMask = (Plugins)int.MaxValue;
	
	/// <summary>
	/// Anchor positions are numbered by row: the top row is 0–2, the middle row 3–5 and the bottom
	/// row 6–8, each running left, center, right.
	/// </summary>
	public const int TOP_LEFT		= 0;
	public const int TOP_CENTER		= 1;
	public const int TOP_RIGHT		= 2;
	public const int MIDDLE_LEFT	= 3;
	public const int MIDDLE_CENTER	= 4;
	public const int MIDDLE_RIGHT	= 5;
	public const int BOTTOM_LEFT	= 6;
	public const int BOTTOM_CENTER	= 7;
	public const int BOTTOM_RIGHT	= 8;
	
	public static Hashtable settings;

	/// <summary>
	/// Starts empty and gains one bit for each plugin that passes InitPlugin; bits are never
	/// cleared here.
	/// </summary>
	private static Plugins enabledPlugins = Plugins.None;
	
	private static bool bannerVisible = false;
	private static int bannerSide;

	private static Dictionary<string,string> placementsRevMob;

	public static event System.Action<string, string> onMoreApps;
	public static event System.Action onRemoveAdsTap;

	/// <summary>
	/// Returns the values in the same order as args, or null as soon as any key is missing, isn't a
	/// string or is empty, so a plugin never starts with partial settings.
	/// </summary>
	static string[] GetInitKeys (Hashtable data, params string[] args) {
		string[] init_keys = new string[args.Length];
		for (int i = 0; i < args.Length; i++) {
			if (data[args[i]] as string == null || (data[args[i]] as string).Length == 0) return null;
			init_keys[i] = (string)data[args[i]];
		}
		return init_keys;
	}

	static bool InitPlugin (Hashtable data, Plugins plugin, string arg0, string arg1, Action<string, string> callback) {
		string[] init = GetInitKeys(data, arg0, arg1);
		// The default mask is int.MaxValue, whose low bits are all set, so every listed plugin
		// passes until its bit is cleared.
		if (init != null && (pluginsMask & plugin) != 0) {
			enabledPlugins |= plugin;
			callback(init[0], init[1]);
			return true;
		}
		return false;
	}

	static bool InitPlugin (Hashtable data, Plugins plugin, string arg0, Action<string> callback) {
		string[] init = GetInitKeys(data, arg0);
		if (init != null && (pluginsMask & plugin) != 0) {
			enabledPlugins |= plugin;
			callback(init[0]);
			return true;
		}
		return false;
	}

	/// <summary>
	/// This overload is for on/off plugins: the setting must be exactly the string "1", so "true"
	/// or "0" leave the plugin off.
	/// </summary>
	static bool InitPlugin (Hashtable data, Plugins plugin, string arg0, Action callback) {
		string[] init = GetInitKeys(data, arg0);
		if (init != null && init[0] == "1" && (pluginsMask & plugin) != 0) {
			enabledPlugins |= plugin;
			callback();
			return true;
		}
		return false;
	}

	/// <summary>
	/// For example, {a:1, b:2} gives "a||1|||b||2", in the dictionary's enumeration order; an empty
	/// dictionary gives an empty string.
	/// </summary>
	static string DictionaryToString (Dictionary<string, string> dict) {
		string[] lines = new string[dict.Count];
		int i = 0;
		foreach (var kv in dict)
		{
			lines[i++] = kv.Key + "||" + kv.Value;
		}
		return string.Join("|||", lines);
	}
	
	/// <summary>
	/// Takes alternating keys and values: ["a","1","b","2"] gives "a||1|||b||2", the same format as
	/// the dictionary overload. An odd-length array leaves its last key with no separator after it.
	/// </summary>
	public static string DictionaryToString (string[] dict) {
		string result = string.Empty;
		for (int i = 0; i < dict.Length; i++) {
			result += dict[i];
			if (i != dict.Length - 1)
				result += i % 2 == 0 ? "||" : "|||";
		}
		return result;
	}

	public static void Init(Hashtable data) {
    }

    public static void InitInMainThread(Hashtable data) {
    }

	public static void UpdateSettings(Hashtable settings){
    }

	public static void LoadFullscreen (string placement) {
    }

	public static void ShowFullscreen () {
    }
	
	public static void HideFullscreen () {
    }
	
	public static void ShowBanner (int side = BOTTOM_CENTER, bool ignoreDelay = false) {
	}
	
	public static void HideBanner () {
    }

	public static void Checkpoint (string checkpoint, Dictionary<string,string> parameters) {
    }
	
	public static void Checkpoint (string checkpoint, params string[] parameters) {
    }
	
	public static void Checkpoint (string checkpoint, string parameters="") {
    }

	public static void Log(string data) {
    }

	public static void ShowMoreApps()
	{
	}
}
