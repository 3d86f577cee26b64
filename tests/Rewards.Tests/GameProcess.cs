/*
 * Starts Game.dll under dotnet as a server or client, gathers its stdout and stderr lines into one
 * shared list from the asynchronous reader threads, and lets a test type commands into its stdin.
 * Expect scans forward from a cursor, so each match uses up the output before it, and Screen
 * brackets a `screen` command between the game's echoed command lines to cut out just what it
 * printed. Static helpers give a free loopback port and a temporary game folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Rewards.Tests;

/// <summary>The game executable (stubs/Game) as a user runs it: typed commands in, lines out.</summary>
sealed class GameProcess : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    /// <summary>
    /// Index of the first line that no Expect has passed yet. Saw and Screen read from here, always
    /// under the lock on _lines.
    /// </summary>
    int _cursor;

    internal GameProcess(string side, string dir, int port, int speed = 60, string name = "Bob", string id = "76561198000000001")
    {
        ProcessStartInfo info = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Game.dll"), side, "--dir", dir, "--port", port.ToString(), "--speed", speed.ToString(), "--name", name, "--id", id })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        // These handlers run on reader threads, hence the lock. A null Data marks the end of the
        // stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped so that the game
        // can bind that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A fresh game folder with the given files (relative path, text).</summary>
    internal static string Folder(params (string Path, string Text)[] files)
    {
        string dir = Path.Combine(Path.GetTempPath(), "rewards-" + Guid.NewGuid().ToString("N"));
        foreach ((string path, string text) in files)
        {
            string full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        // Needed when no files are given, because the loop then creates no directory.
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal const string Levels = "BepInEx/config/Rewards/Levels/levels.cfg";
    internal const string Config = "BepInEx/config/caldebex.Rewards.cfg";

    internal void Send(params string[] lines)
    {
        foreach (string line in lines) _process.StandardInput.WriteLine(line);
    }

    /// <summary>Waits for a line after the last one matched, and moves past it.</summary>
    internal Match Expect(string pattern, int seconds = 20)
    {
        Regex regex = new(pattern);
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms. Non-matching lines are passed over for good, so a later Expect never
        // sees them.
        while (DateTime.UtcNow < until)
        {
            lock (_lines)
                for (; _cursor < _lines.Count; _cursor++)
                {
                    Match match = regex.Match(_lines[_cursor]);
                    if (match.Success) { _cursor++; return match; }
                }
            Thread.Sleep(50);
        }
        throw new Xunit.Sdk.XunitException($"No line matching '{pattern}' in:\n{Output}");
    }

    /// <summary>True when a line after the cursor matches, without moving it.</summary>
    internal bool Saw(string pattern)
    {
        lock (_lines) return _lines.GetRange(_cursor, _lines.Count - _cursor).Exists(l => Regex.IsMatch(l, pattern));
    }

    /// <summary>Runs `screen` and returns what it printed.</summary>
    internal string Screen()
    {
        // `wait 0` serves only as an end marker. Example: echo of screen at index 10 gives from =
        // 11; output at 11..13 and the wait echo at 14 leave the cursor at 15, so 15 - 1 - 11 = 3
        // lines are taken.
        Send("screen", "wait 0");
        Expect("^> screen$");
        int from = _cursor;
        Expect("^> wait 0$");
        lock (_lines) return string.Join("\n", _lines.GetRange(from, _cursor - 1 - from));
    }

    internal string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    internal void Quit()
    {
        // Stdin may already be closed if the process has ended.
        try { _process.StandardInput.WriteLine("quit"); } catch (IOException) { }
        // After ten seconds the whole process tree is killed. The wait without a timeout also lets
        // the asynchronous output handlers finish.
        if (!_process.WaitForExit(10000)) _process.Kill(true);
        _process.WaitForExit();
    }

    /// <summary>Ends the process at once, as a crash would: nothing is saved on the way out.</summary>
    internal void Kill()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }

    public void Dispose()
    {
        // Skips Quit after an earlier Quit or Kill.
        if (!_process.HasExited) Quit();
        _process.Dispose();
    }
}
