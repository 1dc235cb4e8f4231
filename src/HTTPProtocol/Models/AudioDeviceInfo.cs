/*
 * An audio device as the agent reports and accepts it: id, name, volume, mute state and default
 * flag.
 */
using System;

namespace HTTPProtocol.Models;

public class AudioDeviceInfo
{
    public Guid Id { get; set; }
    public string FullName { get; set; }
    public ushort Volume { get; set; }
    public bool IsMuted { get; set; }
    public bool IsDefaultDevice { get; set; }
}
