using System;
using System.IO;
using System.Threading;
using Agent.Modules.Settings;
using Xunit;

// The stand-ins' audio devices, the environment and the current folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The tests start programs of their own and look for processes in /proc.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Agent.Tests;

/// <summary>
/// New folders, settings and small programs of the tests' own.
/// </summary>
static class Scratch
{
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "agent-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static SettingsService Settings(string buildsPath = null)
    {
        var settingsService = new SettingsService { ConfigRoot = Folder() };
        settingsService.Settings.Item().BuildsPath = buildsPath;
        return settingsService;
    }

    /// <summary>
    /// A copy of /bin/sleep under the given name.
    /// </summary>
    public static string Sleeper(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        File.Copy("/bin/sleep", path);
        return path;
    }

    /// <summary>
    /// A shell script that writes its arguments, one a line, to its own path plus ".args", then runs body.
    /// </summary>
    public static string Script(string folder, string name, string body)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public static bool Eventually(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > deadline)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// The arguments that a script of Script ran with, once it has written them.
    /// </summary>
    public static string[] Args(string script)
    {
        Assert.True(Eventually(() => File.Exists(script + ".args") && File.ReadAllText(script + ".args") != ""));
        return File.ReadAllLines(script + ".args");
    }

    public static bool IsGone(int pid) => !Directory.Exists($"/proc/{pid}");
}
