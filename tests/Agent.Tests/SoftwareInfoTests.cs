/*
 * Tests SoftwareInfoService against a builds folder that is made fresh for each test and set as
 * BuildsPath in its settings. Manifests are written under builds/game/version, and the tests read,
 * list, back up, upload and restore them. They also check that paths leaving the builds folder are
 * refused, and they hash a game's Tracking.ini. Device data comes through OpenVrApi, and the
 * SteamVR process is looked up under the name vrserver.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Agent.Modules;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models.Settings;
using Valve.VR;
using Xunit;

namespace Agent.Tests;

public class SoftwareInfoTests
{
    private readonly string _builds = Scratch.Folder();
    private readonly SoftwareInfoService _softwareInfo;

    public SoftwareInfoTests()
    {
        // The same builds folder goes into the settings that OpenVrApi and the info service both
        // receive.
        var settingsService = Scratch.Settings(_builds);
        _softwareInfo = new SoftwareInfoService(new ProcessesService(new ProcessRegistry()), settingsService,
            new OpenVrApi(settingsService), new SteamVRProcessInfo());
    }

    /// <summary>
    /// Writes a file of the given name into builds/game/version but always returns the path of
    /// Manifest.json in that folder, whatever name was written.
    /// </summary>
    private string Manifest(string game, string version, string name, string text)
    {
        var folder = Path.Combine(_builds, game, version);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
        return Path.Combine(folder, "Manifest.json");
    }

    [Fact]
    public void OpenVrInfoHasTheDevicesTheUniverseAndSteamVR()
    {
        var info = _softwareInfo.GetCurrentOpenVrInfo();

        // Expects a headset, two controllers and a tracker, in that order, so index 2 is the
        // second controller and index 3 is the tracker.
        Assert.Equal(new[] { ETrackedDeviceClass.HMD, ETrackedDeviceClass.Controller, ETrackedDeviceClass.Controller,
            ETrackedDeviceClass.GenericTracker }, info.TrackedDevices.Select(d => d.Type));
        Assert.True(info.TrackedDevices[2].IsCharging);
        Assert.Equal(0.4f, info.TrackedDevices[2].BatteryValue);
        Assert.NotEmpty(info.TrackedDevices[3].DongleSerialNumber);
        Assert.NotEqual(0UL, info.CurrentUniverseId);
        // No process named vrserver exists yet, so SteamVrProcess must stay null until one is
        // started below.
        Assert.Null(info.SteamVrProcess);

        // A sleeper copied under the name vrserver is enough for it to be reported as the SteamVR
        // process.
        using var vrserver = Process.Start(Scratch.Sleeper(Scratch.Folder(), "vrserver"), "30");
        try
        {
            Assert.True(Scratch.Eventually(() => _softwareInfo.GetCurrentOpenVrInfo().SteamVrProcess != null));
            Assert.Equal(vrserver.Id, _softwareInfo.GetCurrentOpenVrInfo().SteamVrProcess.PID);
        }
        finally
        {
            // The sleeper is killed in finally so that it does not outlive a failing assertion.
            vrserver.Kill();
        }
    }

    [Fact]
    public void ManifestsAreReadListedBackedUpAndUploaded()
    {
        var path = Manifest("Arena", "1.0", "Manifest.json", "{ \"Name\": \"Arena\", \"Version\": \"\" }");

        // The manifest's raw text comes back unchanged, while the list fills the empty Version
        // with the name of the version folder.
        Assert.Equal("{ \"Name\": \"Arena\", \"Version\": \"\" }", _softwareInfo.GetGameManifest("Arena", "1.0"));
        Assert.Equal(new[] { "{ \"Name\": \"Arena\", \"Version\": \"1.0\" }" }, _softwareInfo.GetGameManifestList());

        // Backup moves Manifest.json aside to a Manifest_-prefixed file, which leaves no
        // Manifest.json in the folder.
        _softwareInfo.BackupManifest(Path.Combine("Arena", "1.0"));
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "Manifest_*.json"));

        Assert.True(_softwareInfo.UploadManifest(new ManifestInfo { AppPath = Path.Combine("Arena", "1.0"), ArtifactManifest = "{}" }));
        Assert.Equal("{}", File.ReadAllText(path));
    }

    [Fact]
    public void FailedUploadRestoresTheNewestBackup()
    {
        // The second backup carries the later date in its name even though the first name sorts
        // higher as plain text, so the newest backup has to be chosen by the date in the name.
        Manifest("Arena", "2.0", "Manifest_31012026_120000.json", "january");
        var path = Manifest("Arena", "2.0", "Manifest_01022026_090000.json", "february");
        // A link into a folder that isn't there cannot be written through.
        File.CreateSymbolicLink(path, Path.Combine(_builds, "missing", "Manifest.json"));

        Assert.False(_softwareInfo.UploadManifest(new ManifestInfo { AppPath = Path.Combine("Arena", "2.0"), ArtifactManifest = "{}" }));

        // After the failed write, the newest backup's text is back in Manifest.json.
        Assert.Equal("february", File.ReadAllText(path));
    }

    [Fact]
    public void PathsOutsideTheBuildsFolderAreRefused()
    {
        // Names a sibling folder of the builds folder under the same temporary parent, reachable
        // from builds as "..".
        var outside = Path.GetFileName(Scratch.Folder());
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_builds), outside, "Manifest.json"), "{}");

        // Each call passes ".." as the game, so the joined path leaves the builds folder. All
        // three calls refuse, and the file outside stays unchanged.
        Assert.Null(_softwareInfo.GetGameManifest("..", outside));
        Assert.False(_softwareInfo.UploadManifest(new ManifestInfo { AppPath = Path.Combine("..", outside), ArtifactManifest = "changed" }));
        Assert.Null(_softwareInfo.PathToTrackingIni("..", outside));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_builds), outside, "Manifest.json")));
    }

    [Fact]
    public void TrackingIniHashIsTakenFromTheGamesConfigFolder()
    {
        // The version folder holds WindowsNoEditor, which contains an Engine folder and a folder
        // named after the game. Tracking.ini is expected under Saved/Config/WindowsNoEditor of the
        // game folder.
        var build = Path.Combine(_builds, "Arena", "1.0", "WindowsNoEditor");
        Directory.CreateDirectory(Path.Combine(build, "Engine"));
        var config = Path.Combine(build, "Arena", "Saved", "Config", "WindowsNoEditor");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "Tracking.ini"), "[Tracking]\nUniverse=1585073290\n");

        Assert.Equal(Path.Combine(config, "Tracking.ini"), _softwareInfo.PathToTrackingIni("Arena", "1.0"));
        // The expected MD5 is taken over the text without its trailing newline and written as
        // uppercase hex, so the service does not hash the raw file bytes as they were written.
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("[Tracking]\nUniverse=1585073290"))),
            _softwareInfo.GetTrackingIniMD5("Arena", "1.0"));
    }
}
