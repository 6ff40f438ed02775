// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {

public class Component : Object {
	internal GameObject go;
	public GameObject gameObject { get { return go; } }
	public Transform transform { get { return go.transform; } }
	public Renderer renderer { get { return GetComponent<Renderer>(); } }
	public Collider collider { get { return GetComponent<Collider>(); } }
	public Camera camera { get { return GetComponent<Camera>(); } }
	public AudioSource audio { get { return GetComponent<AudioSource>(); } }
	// Called by AddComponent once the component is attached, before Awake.
	internal virtual void OnAdded() { }

	public T GetComponent<T>() where T : Component { return go.GetComponent<T>(); }
	public T GetComponentInChildren<T>() where T : Component { return go.GetComponentInChildren<T>(); }
	public T[] GetComponentsInChildren<T>() where T : Component { return go.GetComponentsInChildren<T>(); }
}

public class Behaviour : Component {
	internal bool en = true;
	public bool enabled {
		get { return en; }
		set { if (en == value) return; en = value; if (this is MonoBehaviour b) EngineHost.Sync(b); }
	}
}

public class MonoBehaviour : Behaviour {
	internal bool awoken, isOn, started;
	public static void print(object message) { Debug.Log(message); }
	public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.StartCoroutine(this, routine); }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction {
	internal float seconds;
	public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
public sealed class WaitForEndOfFrame : YieldInstruction { }

// A started coroutine: its enumerator stack (nested IEnumerators run inside it) and what it waits for.
public sealed class Coroutine : YieldInstruction {
	internal MonoBehaviour owner;
	internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
	internal object wait;
	internal int waitFrame;
	internal float until;
	internal bool done;
}

public class AsyncOperation : YieldInstruction {
	/// <summary>
	/// Every operation here starts finished with progress 1; in Unity isDone turns true only once
	/// the work has completed.
	/// </summary>
	public bool isDone { get; internal set; } = true;
	public float progress { get; internal set; } = 1;
}
}
