/*
 * Gathers the SteamVR state that OpenVrApi can read (tracked devices, current universe id, last
 * room-setup change) together with SteamVR's process descriptor.
 */
using System;
using System.Collections.Generic;
using Agent.Models;

namespace HTTPProtocol.Models.SteamVR;

public class OpenVrInfo
{
    public List<TrackedDevice> TrackedDevices { get; set; }
    public ulong CurrentUniverseId { get; set; }
    public DateTime? MultiverseLastUpdate { get; set; }
    public ProcessDescriptor SteamVrProcess { get; set; }
}
