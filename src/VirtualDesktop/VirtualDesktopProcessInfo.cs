/*
 * Holds one process-wide watcher, polling each second for the process named in it.
 */
namespace Agent.Modules.VirtualDesktop;

public static class VirtualDesktopProcessInfo
{
    public static AppProcessWatcher Instance { get; } = new AppProcessWatcher("VirtualDesktop.Streamer.exe");
}
