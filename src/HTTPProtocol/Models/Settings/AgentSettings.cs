/*
 * Holds the agent's stored settings: the chosen audio devices, a switch delay, paths and launch
 * arguments of the programs it runs, scene names and player settings. Program reads BuildsPath
 * from it, and OpenVrApi reads SteamVRConfigPath.
 */
namespace HTTPProtocol.Models.Settings;

public class AgentSettings
{
    /// <summary>
    /// The playback device last chosen. The audio tests read it back after a playback switch, and
    /// they read CaptureDevice after a capture switch.
    /// </summary>
    public AudioDeviceInfo AudioDevice { get; set; }
    public AudioDeviceInfo CaptureDevice { get; set; }
    /// <summary>Milliseconds.</summary>
    public int AudioDeviceChangeDelay { get; set; }
    public string BuildsPath { get; set; }
    public string DevconFolderPath { get; set; }
    public string TalmetiaGlobalSettingsPath { get; set; }
    public string ObsPath { get; set; }
    public string ObsFilename { get; set; }
    public string ObsArgs { get; set; }
    public string ObsProcName { get; set; }
    public string WithNameSceneName { get; set; }
    public string WithoutNameSceneName { get; set; }
    public bool ShowNameOnStream { get; set; }
    /// <summary>Seconds.</summary>
    public int DelayBeforeClosePlayer { get; set; }
    /// <summary>
    /// Created up front, so a settings object that never sets it still has an instance rather than
    /// null.
    /// </summary>
    public LocalSurfaceSettings LocalSurfaceSettings { get; set; } = new LocalSurfaceSettings();
    /// <summary>The folder that holds SteamVR's chaperone_info.vrchap.</summary>
    public string SteamVRConfigPath { get; set; } = @"C:\Program Files (x86)\Steam\config";
}
