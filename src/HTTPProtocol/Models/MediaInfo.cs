/*
 * A snapshot of audio devices, kept in AgentInfoService and returned by GET /audio: the current
 * and default device of each kind, plus full lists of playback and capture devices.
 */
using System.Collections.Generic;

namespace HTTPProtocol.Models;

public class MediaInfo
{
    public AudioDeviceInfo CurrentPlaybackDevice { get; set; }
    public AudioDeviceInfo DefaultPlaybackDevice { get; set; }
    public AudioDeviceInfo CurrentCaptureDevice { get; set; }
    public AudioDeviceInfo DefaultCaptureDevice { get; set; }
    public List<AudioDeviceInfo> PlaybackDevices { get; set; }
    public List<AudioDeviceInfo> CaptureDevices { get; set; }
}
