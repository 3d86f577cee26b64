// Stand-in for BepInEx's logging (BepInEx.Logging): log sources writing to standard output.
using System;

namespace BepInEx.Logging;

public enum LogLevel { Error, Warning, Info, Debug }

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}

/// <summary>Writes "[Level : Source] message" lines to standard output.</summary>
public sealed class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;
    public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level} : {SourceName}] {data}");
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
