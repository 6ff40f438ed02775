using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Runs the player as a person would: a fresh user-data folder (or a given one), commands on
// standard input, everything it prints returned.
static class PlayerSession
{
	public static string NewData()
	{
		string dir = Path.Combine(Path.GetTempPath(), "jigsaw-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	public static string Run(string commands, string data = null, int seed = 1, int timeoutSeconds = 120)
	{
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Player.exe");
		var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --seed " + seed + " --data \"" + (data ?? NewData()) + "\"") {
			UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
		};
		using (var p = Process.Start(psi))
		{
			var err = p.StandardError.ReadToEndAsync();
			var output = p.StandardOutput.ReadToEndAsync();
			p.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
			p.StandardInput.Close();
			if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(); throw new TimeoutException(output.Result); }
			Assert.True(p.ExitCode == 0, "exit " + p.ExitCode + "\n" + output.Result + err.Result);
			return output.Result;
		}
	}

	/// <summary>The `screen` line of the object at this path, the last one printed; null if none.</summary>
	public static string Shown(string output, string path)
	{
		return output.Split('\n').LastOrDefault(l => l.StartsWith(path + " ["));
	}

	/// <summary>The quoted text of the object at this path, the last one printed; null if none.</summary>
	public static string Text(string output, string path)
	{
		string line = Shown(output, path);
		return line == null ? null : line.Substring(line.IndexOf('"')).Trim('"', '\r');
	}

	/// <summary>How many `screen` lines show the object at this path.</summary>
	public static int Count(string output, string path)
	{
		return output.Split('\n').Count(l => l.StartsWith(path + " ["));
	}
}
