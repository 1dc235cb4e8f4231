/*
 * Checks how SettingsService persists its data. A new ConfigRoot gets a settings.json with
 * defaults under "value", and an update is read back by a second service on the same folder.
 * Saving the global settings writes every given field to the path held in the settings.
 */
using System.IO;
using Agent.Modules.Settings;
using HTTPProtocol.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests;

public class SettingsTests
{
    [Fact]
    public void NewFolderGetsDefaultsAndAnUpdateIsReadBack()
    {
        var folder = Scratch.Folder();
        var settingsService = new SettingsService { ConfigRoot = folder };
        // Setting ConfigRoot alone is enough to write the file, before any read or update takes
        // place.
        var written = JObject.Parse(File.ReadAllText(Path.Combine(folder, "settings.json")));
        Assert.NotNull(written["value"]["LocalSurfaceSettings"]);

        var settings = settingsService.Settings.Item();
        settings.BuildsPath = "/builds";
        settingsService.UpdateSettings(settings);

        // A second service on the same folder has to read from disk, so this assertion proves that
        // the update was saved.
        Assert.Equal("/builds", new SettingsService { ConfigRoot = folder }.Settings.Item().BuildsPath);
    }

    [Fact]
    public void GlobalSettingsAreWrittenWithEveryField()
    {
        var settingsService = Scratch.Settings();
        var path = Path.Combine(Scratch.Folder(), "GlobalSettings.json");
        settingsService.Settings.Item().TalmetiaGlobalSettingsPath = path;
        // The JSON gives only a language and a nested session length, and both must appear in the
        // file that is written.
        var given = JsonConvert.DeserializeObject<TalmetiaGlobalSettings>("{\"Language\":\"en\",\"Session\":{\"Minutes\":30}}");

        Assert.True(settingsService.SaveTalmetiaGlobalSettings(given));

        var written = JObject.Parse(File.ReadAllText(path));
        Assert.Equal("en", (string)written["Language"]);
        Assert.Equal(30, (int)written["Session"]["Minutes"]);
    }
}
