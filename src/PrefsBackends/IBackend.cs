/*
 * Stores byte blobs by id, and reports loaded data through a callback.
 */
using System;

namespace PrefsBackends {
	public interface IBackend {
		void Save(string id, byte[] data);
		void Load(string id, Action<byte[]> onComplete);
		void Remove(string id);
	}
}
