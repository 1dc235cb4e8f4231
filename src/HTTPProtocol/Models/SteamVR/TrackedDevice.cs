/*
 * One tracked VR device as OpenVrApi fills it: index, class, serials, battery level, charging
 * flag, and whether it is connected, which IsTracked holds.
 */
using Valve.VR;

namespace HTTPProtocol.Models.SteamVR;

public class TrackedDevice
{
    public uint Index { get; set; }
    public ETrackedDeviceClass Type { get; set; }
    public string SerialNumber { get; set; }
    public string DongleSerialNumber { get; set; }
    public float BatteryValue { get; set; }
    public bool IsCharging { get; set; }
    public bool IsTracked { get; set; }
}
