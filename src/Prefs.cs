using UnityEngine;
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using PrefsBackends;

public class Prefs {
    
    private static List<IBackend> backends = null;
	
	private string id;
	private Dictionary<string, object> data = new Dictionary<string, object>();
    private ulong version = 0;
	
	public Prefs(string id, Action<Prefs> onComplete = null) {
		this.id = id;
        
        //Try to load from every backend
        backends.ForEach(backend => {
            backend.Load(id, data => {
                Deserialize(data);
                if (onComplete != null) {
			        onComplete(this);
		        }
            });
        });
	}
    
    public static void AddBackend(IBackend backend)
    {
        if (backends == null) {
           backends = new List<IBackend>(2);
        }
        backends.Add(backend);
    }
    
	public static void RemovePrefs(string id) {
        backends.ForEach(backend => backend.Remove(id));
	}


	/// <summary>
	/// Saves the prefs
	/// </summary>
	public void Save() {
        version++;
        byte[] bytes = Serialize ();
        backends.ForEach(backend => {
            backend.Save(id, bytes);
        });
	}

    /// <summary>
    /// Get the version of prefs
    /// </summary>
    public ulong GetVersion() {
        return version;
    }
    
    /// <summary>
    /// Get the id of this Prefs
    /// </summary>
    public string GetId() {
        return id;
    }

	/// <summary>
	/// Sets the value.
	/// </summary>
	/// <param name="key">Key.</param>
	/// <param name="value">Value.</param>
	public void Set (string key, object value) {
		data[key] = value;
	}
	
	/// <summary>
	/// Gets the value.
	/// </summary>
	/// <returns>The stored value, or the default value if the key is missing.</returns>
	/// <param name="key">Key.</param>
	/// <param name="defaultValue">Default value.</param>
	public object Get (string key, object defaultValue = null) {
		if (!data.ContainsKey(key)) {
			return defaultValue;
		}
		return data[key];
	}
    
    public T Get<T>(string key, T defaultValue) {
        object result = null;
        if (!data.TryGetValue(key, out result) || result is T == false) {
            if (defaultValue != null){
                data[key] = defaultValue;
            }
            return defaultValue;
        }
        return (T)result;
    }

	/// <summary>
	/// Determines if this instance has key the specified key.
	/// </summary>
	/// <param name="key">Key.</param>
	public bool HasKey (string key) {
		return data.ContainsKey (key);
	}
	
	/// <summary>
	/// Remove the specified key.
	/// </summary>
	/// <param name="key">Key.</param>
	public void Remove (string key) {
		data.Remove(key);
	}
	
	/// <summary>
	/// Remove all.
	/// </summary>
	public void RemoveAll () {
		data.Clear();
	}
	
	/// <summary>
	/// Removes these prefs from all backends
	/// </summary>
	public void Destroy() {
        backends.ForEach(backend => backend.Remove(id));
	}
    
    /// <summary>
    /// Deserialize prefs
    /// </summary>
    private bool Deserialize(byte[] bytes) {
        try {
            if (bytes != null) {
                MemoryStream stream = new MemoryStream(bytes);
                BinaryFormatter dataFormater = new BinaryFormatter();
                dataFormater.Binder = new PrefsVersionDeserializationBinder();
                PrefsData data = (PrefsData)dataFormater.Deserialize(stream);
                stream.Close();
                
                if (data.version >= version) {
                    version = data.version;
                    this.data = new Dictionary<string, object>();
                    for (int i=0; i<data.keys.Length; i++) {
                        if (data.keys[i] != null) {
                            this.data[data.keys[i]] = data.values[i];
                        }
                    }
                    return true;
                }
            }
        } catch (SerializationException) {
            
        }
        return false;
    }
    
    /// <summary>
    /// Serialize prefs
    /// </summary>
    private byte[] Serialize() {
        PrefsData prefsData = new PrefsData();
        prefsData.version = version;
        prefsData.keys = new string[data.Keys.Count];
        prefsData.values = new object[prefsData.keys.Length];
        int i = 0;
        foreach (var kv in data) {
            prefsData.keys[i] = kv.Key;
            prefsData.values[i] = kv.Value;
            ++i;
        }
        
        MemoryStream file = new MemoryStream();
        BinaryFormatter dataFormater = new BinaryFormatter();
        dataFormater.Binder = new PrefsVersionDeserializationBinder();
        dataFormater.Serialize(file, prefsData);
        byte[] bytes = file.GetBuffer();
        file.Close();
        
        return bytes;
    }
    
	[Serializable ()]
	public class PrefsData
	{
		public ulong version;
        public string[] keys;
        public object[] values;
	}

}
