using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One of the three programs run as users run it, `dotnet X.dll args`, in a fresh working folder
// that receives its log file. Standard input stays open until Dispose kills the process.
public sealed class RunningProgram : IDisposable
{
	private readonly Process process;
	private readonly StringBuilder output = new StringBuilder();
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;

	public RunningProgram(string name, params string[] args)
	{
		var info = new ProcessStartInfo("dotnet")
		{
			WorkingDirectory = folder,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
		foreach (string arg in args)
			info.ArgumentList.Add(arg);
		process = Process.Start(info);
		process.OutputDataReceived += (_, e) => Append(e.Data);
		process.ErrorDataReceived += (_, e) => Append(e.Data);
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
	}

	public string Output { get { lock (output) return output.ToString(); } }

	private void Append(string line)
	{
		lock (output) output.AppendLine(line);
	}

	// Waits up to ten seconds for a line that the pattern matches.
	public void WaitFor(string pattern)
	{
		DateTime until = DateTime.Now.AddSeconds(10);
		while (!Regex.IsMatch(Output, pattern, RegexOptions.Multiline))
		{
			Assert.True(DateTime.Now < until, "No match for " + pattern + " in:\n" + Output);
			Thread.Sleep(50);
		}
	}

	// Waits up to ten seconds for the program to end by itself; returns its exit code.
	public int Exit()
	{
		Assert.True(process.WaitForExit(10000), "Still running:\n" + Output);
		process.WaitForExit();
		return process.ExitCode;
	}

	public void Type(string line) => process.StandardInput.WriteLine(line);

	public string Log(string name) => File.ReadAllText(Path.Combine(folder, name));

	public void Dispose()
	{
		if (!process.HasExited)
			process.Kill();
		process.WaitForExit();
		Directory.Delete(folder, true);
	}
}
