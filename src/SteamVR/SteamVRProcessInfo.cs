/*
 * Holds one watcher, polling each second for processes named vrserver.
 */
namespace Agent.Modules.SteamVR;

public class SteamVRProcessInfo
{
    /// <summary>Watches SteamVR's server.</summary>
    public AppProcessWatcher Watcher { get; } = new AppProcessWatcher("vrserver.exe");
}
