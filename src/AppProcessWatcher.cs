using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agent.Modules;

/// <summary>
/// Looks once a second for a running process named as the file name of path without its
/// extension, and raises OnProcessStopped when the one it saw is gone.
/// </summary>
public class AppProcessWatcher : IDisposable
{
    private readonly string _path;
    private readonly Timer _timer;

    public AppProcessModel Model { get; } = new AppProcessModel();

    public event EventHandler OnProcessStopped;

    public AppProcessWatcher(string path)
    {
        _path = path;
        _timer = new Timer(_ => Check(), null, 0, 1000);
    }

    private void Check()
    {
        var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_path)).FirstOrDefault();
        if (process != null)
        {
            Model.ProcessId = (uint)process.Id;
            Model.ExePath = _path;
        }
        else if (Model.ProcessId != null)
        {
            // ExePath stays, so that the handler can tell which program stopped.
            Model.ProcessId = null;
            OnProcessStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
