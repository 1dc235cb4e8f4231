// Stand-in for AudioSwitcher.AudioApi.CoreAudio, which drives Windows' audio devices: a fixed set of
// devices held in memory, two playback and two capture, one default of each kind. Changes last for
// the life of the process, and every controller sees them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AudioSwitcher.AudioApi.CoreAudio;

public class CoreAudioController
{
    internal static readonly List<CoreAudioDevice> Devices = new List<CoreAudioDevice>
    {
        new CoreAudioDevice(DeviceType.Playback, "Speakers (High Definition Audio Device)", true),
        new CoreAudioDevice(DeviceType.Playback, "Headphones (VR Headset Audio)", false),
        new CoreAudioDevice(DeviceType.Capture, "Microphone (High Definition Audio Device)", true),
        new CoreAudioDevice(DeviceType.Capture, "Microphone (VR Headset Audio)", false)
    };

    public IEnumerable<CoreAudioDevice> GetDevices(DeviceType deviceType, DeviceState state) =>
        Devices.Where(d => d.DeviceType == deviceType && d.State == state);

    public CoreAudioDevice DefaultPlaybackDevice => Devices.First(d => d.DeviceType == DeviceType.Playback && d.IsDefaultDevice);

    public CoreAudioDevice DefaultCaptureDevice => Devices.First(d => d.DeviceType == DeviceType.Capture && d.IsDefaultDevice);

    public CoreAudioDevice GetDevice(Guid id) => Devices.FirstOrDefault(d => d.Id == id);
}
