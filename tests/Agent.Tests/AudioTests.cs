/*
 * Drives AudioService over the stub audio devices and the stub WaveOutEvent, checking device
 * lists, volume, mute and default switches, settings written to disk, and the fade of played
 * music. The stub devices are static, so changes made by one test remain for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Modules;
using Agent.Modules.Settings;
using HTTPProtocol.Models;
using NAudio.Wave;
using Xunit;

namespace Agent.Tests;

public class AudioTests
{
    private readonly SettingsService _settingsService = Scratch.Settings();
    private readonly AgentInfoService _agentInfoService = new AgentInfoService();
    private readonly AudioService _audioService;

    /// <summary>
    /// The tests read CurrentMediaInfo at once, so the constructor first asserts that AudioService
    /// has filled it.
    /// </summary>
    public AudioTests()
    {
        _audioService = new AudioService(_settingsService, _agentInfoService);
        Assert.True(Scratch.Eventually(() => _agentInfoService.CurrentMediaInfo != null));
    }

    /// <summary>
    /// Picks whichever device isn't the default now. Because earlier tests may have switched the
    /// shared stub devices, a fixed device would not always be the other one.
    /// </summary>
    private AudioDeviceInfo Other(List<AudioDeviceInfo> devices) =>
        devices.First(d => !d.IsDefaultDevice);

    [Fact]
    public void MediaInfoListsTheDevicesOfBothKinds()
    {
        var info = _agentInfoService.CurrentMediaInfo;

        Assert.Equal(2, info.PlaybackDevices.Count);
        Assert.Equal(2, info.CaptureDevices.Count);
        Assert.Equal(info.PlaybackDevices.Single(d => d.IsDefaultDevice).Id, info.CurrentPlaybackDevice.Id);
        Assert.Equal(info.CaptureDevices.Single(d => d.IsDefaultDevice).Id, info.CurrentCaptureDevice.Id);
    }

    [Fact]
    public void PlaybackUpdateSetsVolumeMuteAndDefaultAndIsSaved()
    {
        var device = Other(_agentInfoService.CurrentMediaInfo.PlaybackDevices);
        var wanted = new AudioDeviceInfo { Id = device.Id, Volume = 30, IsMuted = !device.IsMuted, IsDefaultDevice = true };

        Assert.True(_audioService.UpdateAudioProperties(wanted, true));

        var now = _agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice;
        // Checks id, volume and mute in one comparison; the volume must read back as exactly 30.
        Assert.Equal((device.Id, (ushort)30, wanted.IsMuted), (now.Id, now.Volume, now.IsMuted));
        // A fresh SettingsService on the same folder reads the settings from disk, so this proves
        // the switch was saved and not only held in memory.
        Assert.Equal(device.Id, new SettingsService { ConfigRoot = _settingsService.ConfigRoot }.Settings.Item().AudioDevice.Id);

        // Restores the mute state read at the start, which is false for a stub device nobody has
        // muted, so the assertion below expects unmuted.
        Assert.True(_audioService.UpdateAudioProperties(new AudioDeviceInfo { Id = device.Id, Volume = 40, IsMuted = device.IsMuted, IsDefaultDevice = true }, true));
        Assert.False(_agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice.IsMuted);
    }

    [Fact]
    public void CaptureSwitchIsSavedAsCaptureDevice()
    {
        var playback = Other(_agentInfoService.CurrentMediaInfo.PlaybackDevices);
        // Switches playback first, so the saved AudioDevice is known before the capture switch
        // writes the settings file again.
        _audioService.UpdateAudioProperties(new AudioDeviceInfo { Id = playback.Id, Volume = playback.Volume, IsDefaultDevice = true }, true);
        var capture = Other(_agentInfoService.CurrentMediaInfo.CaptureDevices);

        _audioService.UpdateAudioProperties(new AudioDeviceInfo { Id = capture.Id, Volume = capture.Volume, IsDefaultDevice = true }, false);

        var saved = new SettingsService { ConfigRoot = _settingsService.ConfigRoot }.Settings.Item();
        Assert.Equal(capture.Id, _agentInfoService.CurrentMediaInfo.CurrentCaptureDevice.Id);
        Assert.Equal(capture.Id, saved.CaptureDevice.Id);
        // The capture switch must leave the saved playback device as it was.
        Assert.Equal(playback.Id, saved.AudioDevice.Id);
    }

    [Fact]
    public async Task PlayThenStopFadesTheMusicInAndOut()
    {
        var played = Path.Combine(Scratch.Folder(), "played.wav");
        // Makes the stub WaveOutEvent also write what it reads to this file as WAV.
        Environment.SetEnvironmentVariable("WAVEOUT_STUB_FILE", played);
        // AudioService opens its sound by a relative path, so the current directory must be the
        // test binaries' folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        try
        {
            var playing = _audioService.Play();
            // The file appears once playback has begun writing, which is when Stop is called.
            Assert.True(Scratch.Eventually(() => File.Exists(played)));
            _audioService.Stop();
            // Fails the test if the play task has not finished 30 seconds after Stop.
            await playing.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Cleared even on failure, so later players don't write into this file.
            Environment.SetEnvironmentVariable("WAVEOUT_STUB_FILE", null);
        }

        using var reader = new WaveFileReader(played);
        var samples = new float[reader.SampleCount];
        reader.ToSampleProvider().Read(samples, 0, samples.Length);
        var rate = reader.WaveFormat.SampleRate;
        // Takes the largest absolute sample over a window in seconds: at a rate of 48000, Peak(5,
        // 1) covers indices 240000 to 287999. A recording shorter than the window's start leaves
        // nothing, and Max then throws.
        float Peak(double from, double seconds) =>
            samples.Skip((int)(from * rate)).Take((int)(seconds * rate)).Max(Math.Abs);
        var full = Peak(5, 1);
        Assert.True(full > 0.05f);
        // Both the first 0.2 s and the last 0.3 s must peak below a fifth of the level at five
        // seconds, which shows a fade in and a fade out.
        Assert.True(Peak(0, 0.2) < full / 5);
        Assert.True(Peak(samples.Length / (double)rate - 0.3, 0.3) < full / 5);
    }
}
