using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit.Sdk;

/// <summary>
/// The built agent, started as its users start it (--dry-run LOG --auto-accept), paired with the
/// relay stand-in on 127.0.0.1; the test plays the helper through the relay's standard input.
/// </summary>
sealed class Session : IDisposable
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string AgentExe = Path.Combine(Built("src"), "Agent.exe");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
    public readonly string LogPath;
    public readonly string RelayFolder;
    readonly List<string> lines = new List<string>();
    readonly int port;
    readonly Process agent;
    Process relay;
    int relayStarts;

    public Session(string arguments = "", string exe = null)
    {
        Directory.CreateDirectory(Folder);
        LogPath = Path.Combine(Folder, "log.txt");
        RelayFolder = Directory.CreateDirectory(Path.Combine(Folder, "relay")).FullName;
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        StartRelay();
        ProcessStartInfo info = new ProcessStartInfo("mono", Quote(exe ?? AgentExe) + " --dry-run " + Quote(LogPath) + " --auto-accept " + arguments);
        info.UseShellExecute = false;
        info.EnvironmentVariables["AGENT_SERVER"] = "ws://127.0.0.1:" + port + "/ws/agent";
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Built("stubs");
        agent = Process.Start(info);
    }

    // The same build configuration as the tests', in the folder of another project.
    static string Built(string project)
    {
        return Here.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin"));
    }

    static string Quote(string path)
    {
        return "\"" + path + "\"";
    }

    public void StartRelay()
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", Quote(Path.Combine(Built("stubs"), "Relay.exe")) + " " + port);
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = true;
        info.WorkingDirectory = RelayFolder;
        relay = Process.Start(info);
        relay.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        relay.BeginOutputReadLine();
        WaitFor("listening", ++relayStarts);
    }

    public void KillRelay()
    {
        relay.Kill();
        relay.WaitForExit();
    }

    /// <summary>
    /// A line for the relay's standard input: sent to the agent as it is, or "send PATH".
    /// </summary>
    public void Send(string line)
    {
        relay.StandardInput.WriteLine(line);
        relay.StandardInput.Flush();
    }

    /// <summary>
    /// What the relay printed, "<" for what came from the agent and ">" for what went to it.
    /// </summary>
    public List<string> Printed()
    {
        lock (lines) return new List<string>(lines);
    }

    /// <summary>
    /// Waits until the relay has printed count lines that start with prefix, and returns the last.
    /// </summary>
    public string WaitFor(string prefix, int count = 1)
    {
        Wait(() => Printed().Count(l => l.StartsWith(prefix)) >= count, count + " x " + prefix);
        return Printed().Where(l => l.StartsWith(prefix)).ElementAt(count - 1);
    }

    public string[] Log()
    {
        if (!File.Exists(LogPath)) return new string[0];
        using (StreamReader reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public void WaitForLog(string line)
    {
        Wait(() => Log().Contains(line), line + " in the log");
    }

    void Wait(Func<bool> done, string what)
    {
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        if (!done())
            throw new XunitException("Timed out waiting for " + what + "; the relay printed:\n"
                + string.Join("\n", Printed().Select(l => l.Length > 120 ? l.Substring(0, 120) : l)) + "\nthe log holds:\n" + string.Join("\n", Log()));
    }

    public void Dispose()
    {
        foreach (Process p in new[] { agent, relay })
        {
            try { p.Kill(); p.WaitForExit(); }
            catch (InvalidOperationException) { }
        }
        Directory.Delete(Folder, true);
    }
}
