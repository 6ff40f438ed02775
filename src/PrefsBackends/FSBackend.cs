/*
 * Stores each prefs blob as a file named "prefs-" plus the id under the given directory. For
 * example, id "game" becomes persistentDataPath + "/prefs-game". Save and Load use the GKBinding
 * calls, while Remove uses System.IO.File directly.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace PrefsBackends
{
	public class FSBackend : IBackend
	{
		private string persistentDataPath;
		
		public FSBackend(string persistentDataPath)
		{
			this.persistentDataPath = persistentDataPath;
		}
		
		public void Save(string id, byte[] data)
		{
			string path = persistentDataPath + "/prefs-"+id;
			GKBinding.WriteFileBytes (path, data);
		}
		
		public void Load(string id, Action<byte[]> onComplete)
		{
			string path = persistentDataPath + "/prefs-"+id;
			if (GKBinding.FileExists (path) == false) {
				// A missing file is reported by calling the callback with null rather than by
				// skipping it.
				onComplete (null);
				return;
			}
			onComplete(GKBinding.ReadFileBytes (path));
		}
		
		public void Remove(string id)
		{
			string path = persistentDataPath + "/prefs-"+id;
			if (File.Exists (path)) {
				File.Delete(path);
			}
		}
	}
}
