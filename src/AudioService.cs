/*
 * Sets up Windows audio-device control on a background task and publishes the devices into the
 * shared MediaInfo held by AgentInfoService. Init creates the CoreAudioController and then
 * SetDevices rebuilds MediaInfo from the system defaults, the stored settings and the lists of
 * active devices. Play loops a bundled WAV file on a worker task under _playLock. Stop only clears
 * _isPlaying, which the playback loop polls before it fades out. UpdateAudioProperties applies
 * volume, mute and default-device requests to one device, guarded by the UpdatingAudio flag and
 * _updateLock, and always rebuilds MediaInfo afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AudioSwitcher.AudioApi.CoreAudio;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Settings;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

using System.IO;

namespace Agent.Modules;

public class AudioService
{
    /// <summary>
    /// Stays null until Init has run on the thread pool; GetDevices and GetCurrentDevice return
    /// null until then.
    /// </summary>
    private CoreAudioController _controller;
    private readonly Serilog.ILogger log = Serilog.Log.ForContext<AudioService>();
    private readonly Modules.Settings.SettingsService _settingsService;
    private readonly AgentInfoService _agentInfoService;
    private object _playLock = new object();
    /// <summary>
    /// Serves both as the "already playing" guard and as the stop signal that the playback loop
    /// polls.
    /// </summary>
    private bool _isPlaying = false;
    private object _updateLock = new object();

    public AudioService(Modules.Settings.SettingsService settingsService, AgentInfoService agentInfoService)
    {
        _settingsService = settingsService;
        _agentInfoService = agentInfoService;

        // The constructor returns before the controller exists, so device queries made right after
        // construction can return null.
        Task.Run(() => Init());
    }

    public async void Init()
    {
        _controller = new CoreAudioController();

        SetDevices();
    }

    private void SetDevices()
    {
        // A new MediaInfo object replaces the old one on every call. The Current* devices are the
        // system defaults read through the controller, and the Default* devices are the ones
        // stored in settings. The .Result calls finish at once because these async methods contain
        // no awaits.
        _agentInfoService.CurrentMediaInfo = new MediaInfo()
        {
            CurrentPlaybackDevice = GetCurrentDevice(AudioSwitcher.AudioApi.DeviceType.Playback).Result,
            DefaultPlaybackDevice = GetDefaultAudioDevice().Result,
            PlaybackDevices = GetDevices(AudioSwitcher.AudioApi.DeviceType.Playback).Result,
            CurrentCaptureDevice = GetCurrentDevice(AudioSwitcher.AudioApi.DeviceType.Capture).Result,
            DefaultCaptureDevice = GetDefaultCaptureDevice().Result,
            CaptureDevices = GetDevices(AudioSwitcher.AudioApi.DeviceType.Capture).Result
        };
    }

    public void Stop()
    {
        if (!_isPlaying)
            return;

        // Playback does not end here: the loop in Play sees the cleared flag within 500 ms, keeps
        // playing for 10 s, fades out over 5 s and then stops.
        _isPlaying = false;
    }

    public Task Play()
    {
        if (_isPlaying)
            return Task.CompletedTask;

        Task task = Task.Run(() =>
        {
            lock (_playLock)
            {
                // Checked again under the lock because two callers can both pass the unlocked
                // check before either of them sets the flag.
                if (_isPlaying)
                    return;

                try
                {
                    _isPlaying = true;

                    var soundPath = Path.Combine(
                        "Resources",
                        "Audio",
                        "Talmetia_TransitionMusic.wav");

                    using (var audioFile = new AudioFileReader(soundPath))
                    {
                        using (var outputDevice = new WaveOutEvent())
                        {
                            // With initiallySilent set to true the provider starts muted, so the
                            // 3000 ms fade-in begins from silence.
                            var fadeProv = new FadeInOutSampleProvider(audioFile, true);
                            fadeProv.BeginFadeIn(3000.0);
                            outputDevice.Init(fadeProv);
                            outputDevice.Play();
                            // The loop also ends on its own when the file reaches its end, and the
                            // task then completes.
                            while (outputDevice.PlaybackState == PlaybackState.Playing)
                            {
                                if (!_isPlaying)
                                {
                                    Task.Delay(10000).Wait();
                                    fadeProv.BeginFadeOut(5000);
                                    Task.Delay(5000).Wait();
                                    outputDevice.Stop();
                                    break;
                                }

                                Task.Delay(500).Wait();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
                finally
                {
                    // Cleared even after an exception, so a later Play can start again.
                    _isPlaying = false;
                }
            }
        });

        return task;
    }

    public async Task<List<AudioDeviceInfo>> GetDevices(AudioSwitcher.AudioApi.DeviceType type)
    {
        // Only Active devices are listed. The (ushort) cast truncates the double volume, so 37.8
        // becomes 37.
        return _controller?.GetDevices(type,
            AudioSwitcher.AudioApi.DeviceState.Active)?.Select(device =>
                new AudioDeviceInfo()
                {
                    IsMuted = device.IsMuted,
                    IsDefaultDevice = device.IsDefaultDevice,
                    Volume = (ushort)device.Volume,
                    FullName = device.FullName,
                    Id = device.Id
                }).ToList();
    }

    public async Task<AudioDeviceInfo> GetCurrentDevice(AudioSwitcher.AudioApi.DeviceType type)
    {
        try
        {
            if (_controller == null)
                return null;

            // Any type other than Capture, including the All type, reads the default playback
            // device.
            var device = _controller.DefaultPlaybackDevice;
            if (type == AudioSwitcher.AudioApi.DeviceType.Capture)
                device = _controller.DefaultCaptureDevice;

            if (device == null)
                return null;

            return new AudioDeviceInfo()
            {
                IsMuted = device.IsMuted,
                IsDefaultDevice = device.IsDefaultDevice,
                Volume = (ushort)device.Volume,
                FullName = device.FullName,
                Id = device.Id
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting default audio device");
        }

        return null;
    }

    public async Task<AudioDeviceInfo> GetDefaultAudioDevice()
    {
        // Returns the device saved in settings, not what the system currently reports.
        return _settingsService.Settings.Item().AudioDevice;
    }

    public async Task<AudioDeviceInfo> GetDefaultCaptureDevice()
    {
        return _settingsService.Settings.Item().CaptureDevice;
    }

    public bool UpdateAudioProperties(AudioDeviceInfo adi, bool isPlayback)
    {
        // Read outside the lock, so a call that arrives while another update is running returns
        // false at once instead of waiting.
        if (_agentInfoService.UpdatingAudio)
            return false;
        
        lock (_updateLock)
        {
            try
            {
                // Set inside the try so that the finally block clears it on every path, including
                // the early null returns.
                _agentInfoService.UpdatingAudio = true;
                if (adi == null)
                    return false;
                var muted = true;
                var set = true;
                var device = _controller.GetDevice(adi.Id);
                if (device == null)
                    return false;
                // Compared after truncation: with the device at 50.4 and a request for 50, nothing
                // is written.
                if ((ushort)device.Volume != adi.Volume)
                {
                    device.Volume = adi.Volume;
                }

                if (device.IsMuted != adi.IsMuted)
                {
                    // Stays true only if the device reports the requested mute state once
                    // MuteAsync has finished.
                    muted = device.MuteAsync(adi.IsMuted).Result == adi.IsMuted;
                }

                // A switch happens only when the request asks for a default that the device is not
                // yet; IsDefaultDevice set to false never unsets a default.
                if (adi.IsDefaultDevice && !device.IsDefaultDevice && isPlayback)
                {
                    set = SetDevice(device, adi, isPlayback);
                }
                else if (adi.IsDefaultDevice && !device.IsDefaultDevice && !isPlayback)
                {
                    set = SetDevice(device, adi, isPlayback);
                }

                // True when each mute change and default switch asked for succeeded; a call that
                // changes just the volume returns true.
                return muted && set;
            }
            finally
            {
                _agentInfoService.UpdatingAudio = false;
                // Runs after every attempt, failed ones included, and replaces the MediaInfo
                // object that SetDevice edited with a fresh read.
                SetDevices();
            }
        }
    }

    /// <summary>
    /// Updates the cached MediaInfo first, marking only the device whose Id matches as default. It
    /// then switches the system default, waits, stores the device in settings and returns the
    /// SetAsDefault result. The cache and the settings are updated even when that result is false.
    /// </summary>
    private bool SetDevice(CoreAudioDevice device, AudioDeviceInfo adi,
        bool isPlayback)
    {
        if (isPlayback)
        {
            _agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice = adi;
            _agentInfoService.CurrentMediaInfo.PlaybackDevices.ForEach(d => d.IsDefaultDevice = d.Id == adi.Id);
        }
        else
        {
            _agentInfoService.CurrentMediaInfo.CurrentCaptureDevice = adi;
            _agentInfoService.CurrentMediaInfo.CaptureDevices.ForEach(d => d.IsDefaultDevice = d.Id == adi.Id);
        }
        AgentSettings settings = _settingsService.Settings.Item();
        var setRes = device.SetAsDefault();

        // Gives the system time to apply the switch before settings are written, using the
        // configured AudioDeviceChangeDelay.
        Task.Delay(settings.AudioDeviceChangeDelay).Wait();
        // A playback switch is written to AudioDevice, a capture switch to CaptureDevice.
        if (isPlayback)
            settings.AudioDevice = adi;
        else
            settings.CaptureDevice = adi;
        _settingsService.UpdateSettings(settings);
        return setRes;
    }
}
