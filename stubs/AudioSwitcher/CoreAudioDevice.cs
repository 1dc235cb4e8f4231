// Stand-in for an audio device of AudioSwitcher.AudioApi.CoreAudio; see CoreAudioController.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AudioSwitcher.AudioApi.CoreAudio;

public class CoreAudioDevice
{
    internal CoreAudioDevice(DeviceType deviceType, string fullName, bool isDefault)
    {
        DeviceType = deviceType;
        FullName = fullName;
        IsDefaultDevice = isDefault;
    }

    /// <summary>
    /// Here a fresh GUID is made each run, unlike AudioSwitcher, whose device ids come from Windows
    /// and stay the same.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string FullName { get; }
    public DeviceType DeviceType { get; }
    public DeviceState State => DeviceState.Active;
    public double Volume { get; set; } = 50;
    public bool IsMuted { get; private set; }
    public bool IsDefaultDevice { get; private set; }

    public Task<bool> MuteAsync(bool mute)
    {
        IsMuted = mute;
        return Task.FromResult(IsMuted);
    }

    /// <summary>
    /// Makes this the one default device of its kind.
    /// </summary>
    public bool SetAsDefault()
    {
        foreach (var device in CoreAudioController.Devices.Where(d => d.DeviceType == DeviceType))
            device.IsDefaultDevice = device == this;
        return true;
    }
}
