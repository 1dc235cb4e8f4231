using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Agent.Modules.Settings;
using HTTPProtocol.Models.SteamVR;
using Valve.VR;

namespace Agent.Modules.SteamVR;

/// <summary>
/// Reads the tracked devices and the current universe from the VR runtime as a background
/// application, and when the room setups last changed from SteamVR's config folder.
/// </summary>
public class OpenVrApi
{
    private readonly SettingsService _settingsService;

    public OpenVrApi(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// One entry per device index whose class is not Invalid; null while the runtime can't be
    /// reached.
    /// </summary>
    public List<TrackedDevice> TrackedDevices
    {
        get
        {
            var system = Connect();
            if (system == null)
                return null;

            var devices = new List<TrackedDevice>();
            for (uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++)
            {
                var type = system.GetTrackedDeviceClass(i);
                if (type == ETrackedDeviceClass.Invalid)
                    continue;

                var error = ETrackedPropertyError.TrackedProp_Success;
                devices.Add(new TrackedDevice
                {
                    Index = i,
                    Type = type,
                    SerialNumber = GetString(system, i, ETrackedDeviceProperty.Prop_SerialNumber_String),
                    DongleSerialNumber = GetString(system, i, ETrackedDeviceProperty.Prop_ConnectedWirelessDongle_String),
                    BatteryValue = system.GetFloatTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref error),
                    IsCharging = system.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref error),
                    IsTracked = system.IsTrackedDeviceConnected(i)
                });
            }

            return devices;
        }
    }

    /// <summary>
    /// The headset's current universe; 0 while the runtime can't be reached.
    /// </summary>
    public ulong CurrentUniverseId
    {
        get
        {
            var error = ETrackedPropertyError.TrackedProp_Success;
            return Connect()?.GetUint64TrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,
                ETrackedDeviceProperty.Prop_CurrentUniverseId_Uint64, ref error) ?? 0;
        }
    }

    /// <summary>
    /// The last write time of chaperone_info.vrchap, where SteamVR keeps its room setups; null
    /// where that file isn't there.
    /// </summary>
    public DateTime? GetMultiverseLastUpdate()
    {
        var path = Path.Combine(_settingsService.Settings.Item().SteamVRConfigPath, "chaperone_info.vrchap");
        return File.Exists(path) ? File.GetLastWriteTime(path) : null;
    }

    private static CVRSystem Connect()
    {
        if (OpenVR.System != null)
            return OpenVR.System;

        var error = EVRInitError.None;
        var system = OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background);
        return error == EVRInitError.None ? system : null;
    }

    private static string GetString(CVRSystem system, uint index, ETrackedDeviceProperty property)
    {
        var error = ETrackedPropertyError.TrackedProp_Success;
        var value = new StringBuilder((int)OpenVR.k_unMaxPropertyStringSize);
        system.GetStringTrackedDeviceProperty(index, property, value, OpenVR.k_unMaxPropertyStringSize, ref error);
        return value.ToString();
    }
}
