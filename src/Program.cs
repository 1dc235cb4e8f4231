/*
 * Builds every service once, maps each "METHOD path" key to a handler, and then serves HTTP
 * forever. Each request runs on the thread pool, so handlers can run at the same time over the
 * same shared services. Answer finds the handler, turns any exception into a 500 carrying the
 * innermost message, and writes whatever the handler returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.LocalMplayer;
using Agent.Modules.OBS;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using Agent.Modules.bHaptics;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Settings;
using Newtonsoft.Json;
using Serilog;

namespace Agent;

/// <summary>
/// Starts the agent: Agent [config folder] [port], and answers the control server's requests over
/// HTTP with each call's result as JSON.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // A relative args[0] is resolved here, against the directory the agent was launched from,
        // before the current directory changes below. Without an argument, the config root is a
        // fixed folder under the user's local application data.
        var configRoot = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talmetia",
            "Location Control System", "Agent"));
        // Defaults to 5005. A port argument that isn't a number makes int.Parse throw, and startup
        // stops.
        var port = args.Length > 1 ? int.Parse(args[1]) : 5005;

        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        var settingsService = new SettingsService { ConfigRoot = configRoot, ProgramPort = port };
        settingsService.BuildsRoot = settingsService.Settings.Item().BuildsPath;
        // AudioService opens its sound by a relative path, and DevconRoot falls back beside the
        // executable.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // One registry is shared by the routes, ProcessesService and CommonProcessBehaviour, so
        // they all see the same descriptors.
        var registry = new ProcessRegistry();
        var processesService = new ProcessesService(registry);
        var agentInfoService = new AgentInfoService();
        var audioService = new AudioService(settingsService, agentInfoService);
        // Creating this starts an AppProcessWatcher right away, polling once a second. The same
        // instance goes to both CommonProcessBehaviour and SoftwareInfoService.
        var steamVRProcessInfo = new SteamVRProcessInfo();
        IProcessBehaviour behaviour = new CommonProcessBehaviour(registry, settingsService, new SteamVRService(),
            steamVRProcessInfo, processesService);
        var softwareInfo = new SoftwareInfoService(processesService, settingsService,
            new OpenVrApi(settingsService), steamVRProcessInfo);
        var obs = new OBS(settingsService, processesService);
        var player = new LocalVideoSurface(settingsService, processesService);

        // A missing query parameter reaches its handler as null. A handler that returns null
        // yields a JSON body of null. Routes that end in .Result block their pool thread until the
        // task ends, and a failure there arrives wrapped in an AggregateException, which Answer
        // unwraps. Stop and restart throw through ByName when no descriptor has the name, which
        // gives a 500.
        var routes = new Dictionary<string, Func<HttpListenerRequest, object>>
        {
            ["GET /processes"] = r => registry.Processes.Values,
            ["POST /processes/start"] = r => Logged("Start", behaviour.Start(Body<ProcessDescriptor>(r))),
            ["POST /processes/stop"] = r => Logged("Stop", behaviour.Stop(registry.ByName(r.QueryString["name"]))),
            ["POST /processes/restart"] = r => Logged("Restart", behaviour.Restart(registry.ByName(r.QueryString["name"]))),
            ["GET /game/clients"] = r => behaviour.GetGameClientInfos(r.QueryString["appPath"], r.QueryString["buildVersion"]),
            ["GET /audio"] = r => agentInfoService.CurrentMediaInfo,
            ["POST /audio/playback"] = r => audioService.UpdateAudioProperties(Body<AudioDeviceInfo>(r), true),
            ["POST /audio/capture"] = r => audioService.UpdateAudioProperties(Body<AudioDeviceInfo>(r), false),
            ["POST /audio/play"] = r => { audioService.Play(); return null; },
            ["POST /audio/stop"] = r => { audioService.Stop(); return null; },
            ["POST /obs/launch"] = r => obs.Launch().Result,
            ["POST /obs/close"] = r => obs.Close().Result,
            ["POST /player/start"] = r => player.Init().Result,
            ["POST /player/stop"] = r => player.StopPlaylist().Result,
            ["GET /openvr"] = r => softwareInfo.GetCurrentOpenVrInfo(),
            ["GET /virtualdesktop"] = r => softwareInfo.GetVirtualDesktopProcessDescriptor(),
            ["GET /bhaptics"] = r => softwareInfo.GetBhapticsPlayerProcessDescriptor(),
            ["GET /manifests"] = r => softwareInfo.GetGameManifestList(),
            ["GET /manifest"] = r => softwareInfo.GetGameManifest(r.QueryString["path"], r.QueryString["version"]),
            ["POST /manifest"] = r => softwareInfo.UploadManifest(Body<ManifestInfo>(r)),
            ["POST /manifest/backup"] = r => { softwareInfo.BackupManifest(r.QueryString["path"]); return null; },
            ["GET /tracking"] = r => softwareInfo.PathToTrackingIni(r.QueryString["game"], r.QueryString["build"]),
            ["GET /tracking/md5"] = r => softwareInfo.GetTrackingIniMD5(r.QueryString["game"], r.QueryString["build"]),
            ["GET /ip"] = r => softwareInfo.GetIpAddress(),
            ["GET /config/check"] = r => softwareInfo.CheckConfigPath(r.QueryString["path"]),
            ["POST /folder"] = r => softwareInfo.TryCreateFolder(r.QueryString["path"]),
            ["POST /settings/global"] = r => settingsService.SaveTalmetiaGlobalSettings(Body<TalmetiaGlobalSettings>(r))
        };

        var listener = new HttpListener();
        // The + prefix accepts requests addressed to any host name on this port.
        listener.Prefixes.Add($"http://+:{settingsService.ProgramPort}/");
        listener.Start();
        Log.Information($"Agent listens on port {settingsService.ProgramPort}, config in {configRoot}");
        // GetContext blocks until a request arrives. The request is then handed to the thread
        // pool, so a slow handler doesn't hold up the next one. The loop never ends, so Main never
        // returns.
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => Answer(context, routes));
        }
    }

    private static void Answer(HttpListenerContext context, Dictionary<string, Func<HttpListenerRequest, object>> routes)
    {
        var request = context.Request;
        object result;
        try
        {
            // The key is the method, a space and the path with trailing slashes cut. The query
            // string is not part of it. For example, "GET /processes/?x=1" becomes "GET
            // /processes", while "/" becomes "", which matches no route.
            if (routes.TryGetValue($"{request.HttpMethod} {request.Url.AbsolutePath.TrimEnd('/')}", out var route))
            {
                result = route(request);
            }
            else
            {
                // Even an unknown route gets a JSON body: its message as a string.
                context.Response.StatusCode = 404;
                result = $"No route {request.HttpMethod} {request.Url.AbsolutePath}";
            }
        }
        catch (Exception e)
        {
            Log.Error(e, $"{request.HttpMethod} {request.Url} failed");
            context.Response.StatusCode = 500;
            // GetBaseException digs down to the innermost exception, so a failure wrapped by
            // .Result reports its cause rather than the wrapper.
            result = e.GetBaseException().Message;
        }

        // The status stays 200 unless a branch above set it. A null result is serialized as null.
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        // Close sends the response and ends it.
        context.Response.Close();
    }

    /// <summary>
    /// The whole body is read as UTF-8, whatever charset the request declares, and then
    /// deserialized; an empty body gives null.
    /// </summary>
    private static T Body<T>(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
    }

    /// <summary>
    /// Logs start, stop and restart through ProcessLogger, then returns the result unchanged as the
    /// response.
    /// </summary>
    private static StartProcessResult Logged(string action, StartProcessResult result)
    {
        ProcessLogger.LogProcess(action, result);
        return result;
    }
}
