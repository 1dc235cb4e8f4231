/*
 * Records what AppProcessWatcher last saw: the watched path and, while it runs, its process id.
 */
namespace Agent.Modules;

public class AppProcessModel
{
    public string ExePath { get; set; }
    public uint? ProcessId { get; set; }
}
