// Stand-in for AudioSwitcher.AudioApi's device kinds and states; see CoreAudioController.
namespace AudioSwitcher.AudioApi;

public enum DeviceType
{
    Playback,
    Capture
}

public enum DeviceState
{
    Active
}
