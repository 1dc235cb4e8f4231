/*
 * Runs the whole agent over HTTP. AgentFixture writes a settings file, starts Program.Main on a
 * background thread with the config folder and a port, and waits until the processes route
 * answers. xUnit creates that fixture once and shares it across all RouteTests, so each test stops
 * whatever it launches. The tests post JSON to the routes and check the replies, the arguments
 * that the launched scripts recorded, the process table and the daily processes log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Agent.Models;
using HTTPProtocol.Models.Settings;
using Newtonsoft.Json;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// The agent started in this process on a free loopback port, with a new config folder whose
/// settings point at stand-in obs and mpv scripts.
/// </summary>
public class AgentFixture
{
    /// <summary>
    /// Each fixture gets a new temporary folder that holds the config, the scripts and the video
    /// folder.
    /// </summary>
    public readonly string Folder = Scratch.Folder();
    public readonly HttpClient Client;

    public AgentFixture()
    {
        var config = Path.Combine(Folder, "config");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(Path.Combine(Folder, "my videos"));
        // Two empty .mp4 files are enough for the player route to list them into a playlist.
        File.WriteAllText(Path.Combine(Folder, "my videos", "a.mp4"), "");
        File.WriteAllText(Path.Combine(Folder, "my videos", "b.mp4"), "");
        // The settings are wrapped under a "value" key, the same shape that SettingsTests finds in
        // a newly written settings.json.
        File.WriteAllText(Path.Combine(config, "settings.json"), JsonConvert.SerializeObject(new
        {
            value = new AgentSettings
            {
                ObsPath = Folder,
                ObsFilename = "obs",
                ObsArgs = "--startstreaming",
                ObsProcName = "obs",
                WithNameSceneName = "WithName",
                WithoutNameSceneName = "WithoutName",
                ShowNameOnStream = true,
                LocalSurfaceSettings = new LocalSurfaceSettings
                {
                    MPVPath = Scratch.Script(Folder, "mpv", "sleep 30"),
                    MPVstandartArguments = "--fullscreen",
                    MPVPlaylistPath = Path.Combine(Folder, "my videos")
                }
            }
        }));
        // The obs launch route is expected to run this script from ObsPath and ObsFilename, and
        // its process name matches ObsProcName, which the close route and the test look up.
        Scratch.Script(Folder, "obs", "sleep 30");

        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so the agent can bind that port itself.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Main receives the config folder first and the port second. The thread is a background
        // thread so that a Main that keeps running does not hold the test process open.
        new Thread(() => Program.Main(new[] { config, port.ToString() })) { IsBackground = true }.Start();
        Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        // Until the server listens, GetAsync(...).Result throws an AggregateException that wraps
        // the connection failure. Such failures count as not ready, and the poll tries again.
        Assert.True(Scratch.Eventually(() =>
        {
            try
            {
                return Client.GetAsync("processes").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }));
    }
}

public class RouteTests : IClassFixture<AgentFixture>
{
    private readonly AgentFixture _agent;

    public RouteTests(AgentFixture agent)
    {
        _agent = agent;
    }

    private async Task<T> Post<T>(string route, object body = null)
    {
        // A null body serializes to the JSON text "null", which is what routes called without a
        // body receive here.
        var response = await _agent.Client.PostAsync(route, new StringContent(JsonConvert.SerializeObject(body)));
        // A status other than success throws here, so a failing route fails the test before any
        // deserializing.
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ProcessStartedAndStoppedThroughRoutesIsLogged()
    {
        var path = Scratch.Sleeper(_agent.Folder, "Joust");

        var started = await Post<StartProcessResult>("processes/start", new ProcessDescriptor { Name = "Joust", Path = path, Args = "30" });
        var listed = JsonConvert.DeserializeObject<ProcessDescriptor[]>(await _agent.Client.GetStringAsync("processes"));
        var stopped = await Post<StartProcessResult>("processes/stop?name=Joust");

        Assert.True(started.ProcessDescriptor.IsRun);
        Assert.Equal(started.ProcessDescriptor.PID, listed.Single(pd => pd.Name == "Joust").PID);
        Assert.False(stopped.ProcessDescriptor.IsRun);
        Assert.True(Scratch.Eventually(() => Scratch.IsGone(started.ProcessDescriptor.PID)));
        // The agent keeps its processes log as one YAML file per day under the local application
        // data folder, named by the current date.
        var log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talmetia", "Location Control System", "Agent", "Processes", DateTime.Now.ToString("yyyy.MM.dd") + "_processes.yaml"));
        var guid = started.ProcessDescriptor.GUID;
        // Entries are separated by blank lines, and the first line of each entry names the action.
        // Filtering on the GUID keeps only this process's entries, which must be exactly Start and
        // then Stop, in that order.
        Assert.Equal(new[] { "Start", "Stop" }, log.Split("\n\n").Where(entry => entry.Contains($"gUID: {guid}")).Select(entry => entry.Split('\n')[0]));
        // The Stop entry must record the same PID, now with isRun false.
        Assert.Contains($"pID: {started.ProcessDescriptor.PID}\n  isRun: false\n  gUID: {guid}", log);
    }

    [Fact]
    public async Task StoppingAnUnknownNameAnswersAnError()
    {
        var response = await _agent.Client.PostAsync("processes/stop?name=Nobody", null);

        // An unknown name is answered with status 500 and a non-empty JSON string as the body.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.NotEmpty(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task ObsIsLaunchedWithItsSceneAndClosed()
    {
        Assert.Equal("OBS started", await Post<string>("obs/launch"));
        // The script recorded its arguments one per line. The configured ObsArgs come first,
        // followed by the scene named in WithNameSceneName, since ShowNameOnStream is true.
        Assert.Equal(new[] { "--startstreaming", "--scene", "WithName" }, Scratch.Args(Path.Combine(_agent.Folder, "obs")));
        // Single requires exactly one running process named obs.
        var obs = Process.GetProcessesByName("obs").Single().Id;

        Assert.Equal("OBS stopped", await Post<string>("obs/close"));
        Assert.True(Scratch.Eventually(() => Scratch.IsGone(obs)));
    }

    [Fact]
    public async Task PlayerLoopsThePlaylistOfItsFolderAndStops()
    {
        var videos = Path.Combine(_agent.Folder, "my videos");

        Assert.Equal("Started", await Post<string>("player/start"));
        // Only the first two arguments are checked: the playlist file written into the playlist
        // folder and infinite looping. Any later arguments are not checked.
        Assert.Equal(new[] { $"-playlist={Path.Combine(videos, "playlist.txt")}", "-loop-playlist=inf" },
            Scratch.Args(Path.Combine(_agent.Folder, "mpv")).Take(2));
        // Order() is applied because the order in which files come out of the folder listing is
        // not fixed.
        Assert.Equal(new[] { Path.Combine(videos, "a.mp4"), Path.Combine(videos, "b.mp4") },
            File.ReadAllLines(Path.Combine(videos, "playlist.txt")).Order());
        var mpv = Process.GetProcessesByName("mpv").Single().Id;

        Assert.Equal("Mpv was closed", await Post<string>("player/stop"));
        Assert.True(Scratch.Eventually(() => Scratch.IsGone(mpv)));
    }
}
