/*
 * Starts, stops and restarts external programs described by ProcessDescriptor and tracks each one
 * in a ProcessRegistry. Each started program can also get an AppProcessWatcher, whose stop event
 * marks its descriptor as not running. Stop takes the descriptor out of the registry and the
 * watcher map, then kills the process tree depth-first through ProcessesService, with Process.Kill
 * as a fallback. That kill skips the process that the SteamVR watcher tracks. Separately, the
 * newest server log is located from an executable path and parsed with GameLogParser into client
 * infos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.LogParser;
using Agent.Modules.Settings;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;
using Serilog;
using Agent.Modules.SteamVR;

namespace Agent.Modules;

class CommonProcessBehaviour : IProcessBehaviour
{
    private readonly ProcessRegistry _registry;
    private readonly SettingsService _settingsService;
    private readonly SteamVRService _vrService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;
    private readonly ProcessesService _processesService;

    /// <summary>
    /// Holds one watcher per started descriptor. Entries are removed by Stop, or by Start when it
    /// replaces a descriptor that has the same Name.
    /// </summary>
    private readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers =
        new Dictionary<ProcessDescriptor, AppProcessWatcher>();

    private readonly Serilog.ILogger log = Serilog.Log.ForContext<CommonProcessBehaviour>();

    public CommonProcessBehaviour(ProcessRegistry registry, SettingsService settingsService,
        SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _registry = registry;
        _vrService = vrService;
        _steamVRProcessInfo = steamVRProcessInfo;
        _processesService = processesService;
    }

    /// <summary>
    /// Start runs only when Stop reports OK with no error text. It reuses the descriptor that Stop
    /// returned, so the GUID is kept and the PID is replaced.
    /// </summary>
    public StartProcessResult Restart(ProcessDescriptor pd)
    {
        StartProcessResult res = Stop(pd);
        if (res.Error == StartProcessError.OK && String.IsNullOrEmpty(res.ErrorText))
            return Start(res?.ProcessDescriptor);
        else
            return res;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, so any live process
    /// that holds the id counts as running.
    /// </summary>
    public static bool IsRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return true;
    }

    public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true)
    {
        try
        {
            log.Information("Prepare to start process " + pd.AppName + " " + pd.Path);
            using Process process = new Process();
            process.StartInfo.UseShellExecute = pd.UseShellExecute;
            // Configure the process using the StartInfo properties.
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(pd.Path);
            process.StartInfo.FileName = pd.Path;
            process.StartInfo.Arguments = pd.Args;
            log.Information("Starting process " + pd.AppName + " " + pd.Path);
            // A lock is only logged and the start is still attempted.
            if (IsFileLocked(pd.Path))
                log.Error("FILE IS LOCKED");

            process.Start();
            log.Information($"Process {pd.AppName} {pd.Path} started with {process.Id} PID");
            pd.PID = process.Id;
            // Reflects only whether the PID existed right after Start; a program that exits
            // quickly is corrected later by its watcher, if one is attached.
            pd.IsRun = IsRunning(process.Id);
            // An existing GUID is kept, so a restarted descriptor keeps its identity.
            if (pd.GUID == Guid.Empty)
            {
                pd.GUID = Guid.NewGuid();
            }


            // The registry keeps one descriptor per Name: a lookup failure is treated as "none
            // registered", and an existing entry is replaced by the new one, its watcher disposed.
            ProcessDescriptor oldDescriptor = null;
            try
            {
                oldDescriptor = _registry.ByName(pd.Name);
            }
            catch (Exception)
            {
            }

            if (oldDescriptor != null)
            {
                _registry.Remove(oldDescriptor);
                if (_processWatchers.Remove(oldDescriptor, out var oldWatcher))
                {
                    oldWatcher.OnProcessStopped -= OnProcessStopped;
                    oldWatcher.Dispose();
                }
            }

            log.Information($"Try add process {pd.AppName} {pd.Path} to registry");
            _registry.Add(pd);
            log.Information($"Process {pd.AppName} {pd.PID} added to registry");

            // Without a watcher, nothing resets IsRun when the program exits.
            if (startWatcher)
            {
                // The watcher is created from the executable path, not from the PID.
                var watcher = new AppProcessWatcher(pd.Path);
                watcher.OnProcessStopped += OnProcessStopped;
                _processWatchers[pd] = watcher;
            }

            return new StartProcessResult()
            {
                ProcessDescriptor = pd
            };
        }
        catch (FileNotFoundException exp)
        {
            log.Error(exp, "error starting process, file " + pd?.Path + " not found");
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = exp.Message,
                Error = StartProcessError.SVR_ERROR_FILE_NOT_FOUND
            };
        }
        catch (Exception exp)
        {
            log.Error(exp, "error starting process " + pd?.Path);
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = exp.Message,
                Error = StartProcessError.SVR_ERROR_EXCEPTION
            };
        }
    }

    /// <summary>
    /// Opens the file with FileShare.None, so any other open handle counts as a lock. A missing
    /// file or a denied access also returns true, because every exception is treated as locked.
    /// </summary>
    private bool IsFileLocked(string path)
    {
        try
        {
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                log.Information("File is accesseble");
                return false;
            }
        }
        catch (Exception e)
        {
            log.Error(e.ToString());
            return true;
        }
    }

    /// <summary>
    /// Works depth-first, killing descendants before their parent. A child whose id equals the
    /// SteamVR watcher's ProcessId is skipped together with its whole subtree. Each kill goes
    /// through ProcessesService first, and Process.Kill is used only if the PID still exists
    /// afterwards.
    /// </summary>
    private void KillProcessAndChildren(Process process)
    {
        log.Information("Try get child processes of " + process.ProcessName);
        IList<Process> children = GetChildProcesses(process);
        log.Information($"{children.Count} childs found of {process.ProcessName}");
        foreach (Process child in children)
        {
            if (!(child.Id == _steamVRProcessInfo.Watcher.Model.ProcessId))
            {
                KillProcessAndChildren(child);
                log.Information("Kill process " + child.ProcessName);
                _processesService.KillProcessById(child.Id);
                log.Information("Check is " + child.ProcessName + " still running");
                if (IsRunning(child.Id))
                {
                    log.Information("Process " + child.ProcessName + " still running. Kill process again");
                    child.Kill();
                }
            }
        }

        log.Information("Kill process " + process.ProcessName);
        _processesService.KillProcessById(process.Id);
        log.Information("Check is " + process.ProcessName + " still running");
        if (IsRunning(process.Id))
        {
            log.Information("Process " + process.ProcessName + " still running. Kill process again");
            process.Kill();
        }
    }


    /// <summary>
    /// Queries WMI Win32_Process by ParentProcessID. If a child exits between the query and
    /// GetProcessById, the ArgumentException propagates up to Stop's inner catch.
    /// </summary>
    private static IList<Process> GetChildProcesses(Process process) => new ManagementObjectSearcher(
            $"Select * From Win32_Process Where ParentProcessID={process.Id}")
        .Get()
        .Cast<ManagementObject>()
        .Select(mo => Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])))
        .ToList();


    public StartProcessResult Stop(ProcessDescriptor pd)
    {
        try
        {
            log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
            // Registry and watcher entries are removed before the kill, so the descriptor is no
            // longer tracked even when the kill fails.
            _registry.Remove(pd);
            log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");
            AppProcessWatcher watcher;
            if (_processWatchers.TryGetValue(pd, out watcher))
            {
                if (watcher != null)
                {
                    watcher.OnProcessStopped -= OnProcessStopped;
                    watcher.Dispose();
                    _processWatchers.Remove(pd);
                }
            }

            try
            {
                log.Information($"Getting process by ID {pd.PID}");
                var process = Process.GetProcessById(pd.PID);
                log.Information($"Try to kill process {process.ProcessName} {pd.Name} {pd.Path}");
                KillProcessAndChildren(process);
            }
            catch (Exception exp)
            {
                // A kill failure counts as an error only if pd.PID still exists. For a program
                // that has already exited, GetProcessById throws, IsRunning returns false and the
                // method goes on to report success.
                log.Error(exp, "error stopping process " + pd?.Path);
                if (IsRunning(pd.PID))
                    return new StartProcessResult()
                    {
                        ProcessDescriptor = pd,
                        ErrorText = exp.Message,
                        Error = StartProcessError.SVR_ERROR_EXCEPTION
                    };
            }

            pd.IsRun = false;
            return new StartProcessResult()
            {
                ProcessDescriptor = pd
            };
        }
        catch (Exception exp)
        {
            log.Error(exp, "error stopping process " + pd?.Path);
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = exp.ToString(),
                Error = StartProcessError.SVR_ERROR_EXCEPTION
            };
        }
    }

    /// <summary>
    /// Maps the watcher back to its descriptor with a linear search over the map. The descriptor
    /// stays registered with IsRun set to false, and failures of the registry update are ignored.
    /// </summary>
    private void OnProcessStopped(object sender, EventArgs e)
    {
        AppProcessWatcher watcher = sender as AppProcessWatcher;
        if (watcher == null)
            return;

        // Events from a watcher whose Model or ExePath is null are ignored.
        if (watcher.Model?.ExePath != null)
        {
            ProcessDescriptor descriptor =
                _processWatchers.FirstOrDefault(pair => pair.Value == watcher).Key;
            if (descriptor != null)
            {
                try
                {
                    descriptor.IsRun = false;
                    _registry.Update(descriptor);
                }
                catch (Exception)
                {
                }
            }
        }
    }


    /// <summary>
    /// Returns the first IPv4 address in the local host's DNS entry, or an empty string if there is
    /// none.
    /// </summary>
    static string GetLocalIPAddress()
    {
        var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        return string.Empty;
    }

    string GetLatestServerLogPath(string buildPath, string appPath, string buildVersion)
    {
        try
        {
            // Removes "Server" anywhere in the file name and the "-Win64-Shipping" suffix. For
            // example, MyGameServer-Win64-Shipping.exe becomes MyGame, and the last path segment
            // equal to MyGame, compared case-insensitively, fixes the game root.
            string gameName = Path.GetFileNameWithoutExtension(appPath);
            gameName = gameName.Replace("Server", "").Replace("-Win64-Shipping", "").Trim();
            var listOfPaths = appPath.Split(Path.DirectorySeparatorChar);
            int lastGameIndex = -1;
            for (int i = 0; i < listOfPaths.Length; i++)
            {
                if (listOfPaths[i].Equals(gameName, StringComparison.OrdinalIgnoreCase))
                {
                    lastGameIndex = i;
                }
            }

            if (lastGameIndex == -1)
            {
                log.Error("Game name not found in appPath.");
                // The nearby search starts from the executable's own folder and goes three levels
                // deep.
                return FindLogsInNearbyDirectories(Path.GetDirectoryName(appPath), 3);
            }

            // Take(lastGameIndex + 1) keeps the matched segment, so C:\B\MyGame\Binaries\x.exe
            // gives C:\B\MyGame\Saved\Logs.
            string logsDirectoryPath = string.Join(Path.DirectorySeparatorChar.ToString(), listOfPaths.Take(lastGameIndex + 1));
            string logsPath = Path.Combine(logsDirectoryPath, "Saved", "Logs");

            var logsDir = new DirectoryInfo(logsPath);
            // A missing or empty Logs folder returns null without trying the nearby search.
            if (logsDir.Exists)
            {
                var logFiles = logsDir.GetFiles();
                if (logFiles.Length > 0)
                {
                    // The newest file by LastWriteTime is taken, whatever its extension.
                    return logFiles.OrderByDescending(f => f.LastWriteTime).First().FullName;
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error getting latest server log path");
        }

        return null;
    }

    /// <summary>
    /// Depth-first: for each subfolder it checks that folder's Logs child before descending. With
    /// depth 3, Logs folders up to the third level below basePath are checked. An exception ends
    /// the scan of that one folder only, and the caller moves on to the next sibling.
    /// </summary>
    string FindLogsInNearbyDirectories(string basePath, int depth)
    {
        if (depth <= 0)
            return null;

        try
        {
            var directories = Directory.GetDirectories(basePath);
            foreach (var dir in directories)
            {
                var logsPath = Path.Combine(dir, "Logs");
                if (Directory.Exists(logsPath))
                {
                    var logFiles = Directory.GetFiles(logsPath);
                    if (logFiles.Length > 0)
                    {
                        return logFiles.OrderByDescending(f => new FileInfo(f).LastWriteTime).First();
                    }
                }

                

                var result = FindLogsInNearbyDirectories(dir, depth - 1);
                if (result != null)
                    return result;
            }
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error finding logs in nearby directories");
        }

        return null;
    }

    public TResult<List<GameClientInfo>> GetGameClientInfos(string appPath, string buildVersion)
    {
        // BuildsPath is read from the current settings on every call.
        string buildsPath = _settingsService.Settings.Item().BuildsPath;
        string logPath = GetLatestServerLogPath(buildsPath, appPath, buildVersion);

        if (string.IsNullOrEmpty(logPath))
        {
            return new TResult<List<GameClientInfo>>()
            {
                Success = false,
                Message = "Log file not found.",
            };
        }

        try
        {
            var clientInfos = GameLogParser.GetGameClientInfo(logPath);
            // A null or empty parse result is reported as failure with no Result set.
            if (clientInfos == null || clientInfos.Count == 0)
            {
                return new TResult<List<GameClientInfo>>
                {
                    Success = false,
                    Message = "No client infos found in the log file."
                };
            }

            return new TResult<List<GameClientInfo>>
            {
                Success = true,
                Result = clientInfos
            };
        }
        catch (Exception ex)
        {
            // Parser exceptions become a failure carrying an empty list and the exception message.
            return new TResult<List<GameClientInfo>>
            {
                Success = false,
                Result = new List<GameClientInfo>(),
                Message = ex.Message
            };
        }
    }
}
