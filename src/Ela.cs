/*
 * Ela, the game's content client.
 *
 * Content is a tree of nodes in one JSON file per tree, named "app_<id>.json":
 *   { "id": 1, "type": "app", "changed": "1700000000", "title": "...", <more string fields>,
 *     "settings": { "content_url": "http://127.0.0.1:8765/", "categories_info": "...", ... },
 *     "children": [ { "id": 10, "type": "jigsaw_bundle", "changed": "...", "title": "...",
 *                     "children": [ { "id": 11, "type": "jigsaw_collection", ... } ] },
 *                   { "id": 2, "type": "jigsaw_collection", ... } ] }
 * - "id" is a number unique over every node of every tree; "type" is "app", "jigsaw_bundle" or
 *   "jigsaw_collection"; "children" holds the child nodes; every other field is a string, or an
 *   array of strings for fields with several values ("category").
 * - "changed" is the node's change stamp (seconds); a differing stamp marks newer content.
 * - "load_on_demand": "1" marks a node whose files are not shipped: a collection's files come
 *   from the server as a zip that holds "app_<id>.json" (the collection node itself) and its files.
 * - File fields hold paths relative to the folder of the JSON file: "coverimage", "coverimage2x"
 *   (files), "preview_images", "original_images", "music" (folders).
 * - "settings" (app node only) holds string values; "content_url" is the server's base URL, under
 *   which the server has app_<id>.json, collections/<id>.zip, covers/<id>.jpg and
 *   previews/<id>/<n>.jpg.
 * The shipped tree is StreamingAssets/app_1.json; the newest copy from the server is cached in
 * temporaryCachePath.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;

public static class Ela
{
	const int APP_ID = 1;
	
	public static Node appNode;
	public static Node node;
	public static Node settings;
	public static string temporaryCachePath;
	
	public static void Init(Action onUpdated)
	{
		temporaryCachePath = Application.temporaryCachePath;
		appNode = ParseJSON(Application.streamingAssetsPath + "/", APP_ID);
		node = appNode;
		string cacheDir = temporaryCachePath + "/";
		if (File.Exists(cacheDir + "app_" + APP_ID + ".json"))
		{
			Node cached = ParseJSON(cacheDir, APP_ID);
			if (Stamp(cached) > Stamp(appNode)) node = cached;
		}
		settings = SettingsOf(node);
		
		string url = settings["content_url"] + "app_" + APP_ID + ".json";
		string text = null;
		Node fresh = null;
		GKThread.Run(() =>
		{
			try
			{
				using (var client = new WebClient()) text = client.DownloadString(url);
				fresh = new Node(GKJSON.JsonDecode(text), cacheDir);
			}
			catch (Exception e)
			{
				Debug.Log("Ela: no update from " + url + ": " + e.Message);
			}
		}).OnComplete(() =>
		{
			if (fresh == null || fresh["changed"] == node["changed"]) return;
			Directory.CreateDirectory(cacheDir);
			File.WriteAllText(cacheDir + "app_" + APP_ID + ".json", text);
			node = fresh;
			settings = SettingsOf(fresh);
			onUpdated();
		}).Start();
	}
	
	static double Stamp(Node n)
	{
		return double.Parse(n["changed"] ?? "0", CultureInfo.InvariantCulture);
	}
	
	static Node SettingsOf(Node n)
	{
		return new Node(n.data["settings"] as Hashtable ?? new Hashtable(), null);
	}
	
	public static Node ParseJSON(string dir, int id)
	{
		return new Node(GKJSON.JsonDecode(GKBinding.ReadFile(dir + "app_" + id + ".json")), dir);
	}
	
	public static string GetZipPath(int id)
	{
		return settings["content_url"] + "collections/" + id + ".zip";
	}
	
	public static string GetCoverImagePath(int id)
	{
		return settings["content_url"] + "covers/" + id + ".jpg";
	}
	
	public static string GetPreviewImage(int id, int index)
	{
		return settings["content_url"] + "previews/" + id + "/" + index + ".jpg";
	}
	
	public class Node
	{
		public int id;
		public bool loadOnDemand;
		public Hashtable data;
		string basePath;
		Node[] children;
		
		public Node(Hashtable table, string basePath)
		{
			data = table;
			this.basePath = basePath;
			id = data["id"] == null ? 0 : Convert.ToInt32(data["id"], CultureInfo.InvariantCulture);
			loadOnDemand = this["load_on_demand"] == "1";
			ArrayList list = data["children"] as ArrayList ?? new ArrayList();
			children = new Node[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				children[i] = new Node((Hashtable)list[i], basePath);
			}
		}
		
		public string this[string key]
		{
			get
			{
				object value = data[key];
				return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}
		
		public float GetFloat(string key)
		{
			return float.Parse(this[key] ?? "0", CultureInfo.InvariantCulture);
		}
		
		public int IntFromString(string key)
		{
			return int.Parse(this[key] ?? "0", CultureInfo.InvariantCulture);
		}
		
		public string[] GetValues(string key)
		{
			ArrayList list = data[key] as ArrayList;
			if (list == null) return this[key] == null ? new string[0] : new string[] { this[key] };
			return Array.ConvertAll(list.ToArray(), v => Convert.ToString(v, CultureInfo.InvariantCulture));
		}
		
		public string GetFilePath(string key)
		{
			return this[key] == null ? null : basePath + this[key];
		}
		
		public string GetDirPath(string key)
		{
			return this[key] == null ? null : basePath + this[key].TrimEnd('/');
		}
		
		public Node[] GetChildrenOfType(string type)
		{
			return Array.FindAll(children, c => c["type"] == type);
		}
		
		public Hashtable GetChildrenDict(string type)
		{
			Hashtable dict = new Hashtable();
			foreach (Node child in GetChildrenOfType(type))
			{
				dict[child.id] = child;
			}
			return dict;
		}
		
		public Hashtable GetDict(string type)
		{
			Hashtable dict = new Hashtable();
			AddAll(type, dict);
			return dict;
		}
		
		void AddAll(string type, Hashtable dict)
		{
			foreach (Node child in children)
			{
				if (child["type"] == type) dict[child.id] = child;
				child.AddAll(type, dict);
			}
		}
	}
}
