/*
 * Holds one process-wide watcher, polling each second for the process named in it.
 */
namespace Agent.Modules.bHaptics;

public static class BhapticsPlayerProcessInfo
{
    public static AppProcessWatcher Instance { get; } = new AppProcessWatcher("BhapticsPlayer.exe");
}
