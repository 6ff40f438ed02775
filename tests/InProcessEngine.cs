using System;
using System.IO;
using UnityEngine;

// The engine stand-in started once inside the test process, for tests of the rules that the jobs
// rest on; frames run only when a test asks for them.
static class InProcessEngine
{
	static bool started;

	public static void Start()
	{
		if (started) return;
		started = true;
		var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
		while (!Directory.Exists(Path.Combine(dir.FullName, "Assets"))) dir = dir.Parent;
		EngineHost.Start(1024, 768, PlayerSession.NewData(), Path.Combine(dir.FullName, "Assets"), 1);
	}

	public static void Frames(int count)
	{
		Start();
		for (int i = 0; i < count; i++) EngineHost.Frame();
	}
}
