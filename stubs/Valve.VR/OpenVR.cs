// Stand-in for the SteamVR runtime behind OpenVR's C# binding, which can't run here: only the members
// the agent calls, with the binding's names and signatures, over a fixed set of devices held in
// memory: a headset that carries the universe id, two controllers and a tracker.
using System.Collections.Generic;
using System.Text;

namespace Valve.VR;

public enum EVRInitError
{
    None = 0
}

public enum EVRApplicationType
{
    VRApplication_Background = 3
}

public enum ETrackedDeviceClass
{
    Invalid = 0,
    HMD = 1,
    Controller = 2,
    GenericTracker = 3,
    TrackingReference = 4
}

public enum ETrackedDeviceProperty
{
    Prop_SerialNumber_String,
    Prop_ConnectedWirelessDongle_String,
    Prop_DeviceIsCharging_Bool,
    Prop_DeviceBatteryPercentage_Float,
    Prop_CurrentUniverseId_Uint64
}

public enum ETrackedPropertyError
{
    TrackedProp_Success = 0,
    TrackedProp_UnknownProperty = 6
}

public class OpenVR
{
    public const uint k_unMaxTrackedDeviceCount = 64;
    public const uint k_unTrackedDeviceIndex_Hmd = 0;
    public const uint k_unMaxPropertyStringSize = 32768;

    public static CVRSystem System { get; private set; }

    /// <summary>
    /// Always succeeds and ignores the application type, unlike the binding's Init, which reports
    /// an error and returns null when no SteamVR server can be reached.
    /// </summary>
    public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
    {
        peError = EVRInitError.None;
        System = new CVRSystem();
        return System;
    }
}

public class CVRSystem
{
    private static readonly (ETrackedDeviceClass Class, Dictionary<ETrackedDeviceProperty, object> Properties)[] Devices =
    {
        (ETrackedDeviceClass.HMD, new Dictionary<ETrackedDeviceProperty, object>
        {
            [ETrackedDeviceProperty.Prop_SerialNumber_String] = "LHR-0D1E2F30",
            [ETrackedDeviceProperty.Prop_CurrentUniverseId_Uint64] = 1585073290UL
        }),
        (ETrackedDeviceClass.Controller, new Dictionary<ETrackedDeviceProperty, object>
        {
            [ETrackedDeviceProperty.Prop_SerialNumber_String] = "LHR-4A5B6C70",
            [ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float] = 0.85f,
            [ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool] = false
        }),
        (ETrackedDeviceClass.Controller, new Dictionary<ETrackedDeviceProperty, object>
        {
            [ETrackedDeviceProperty.Prop_SerialNumber_String] = "LHR-4A5B6C71",
            [ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float] = 0.4f,
            [ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool] = true
        }),
        (ETrackedDeviceClass.GenericTracker, new Dictionary<ETrackedDeviceProperty, object>
        {
            [ETrackedDeviceProperty.Prop_SerialNumber_String] = "LHR-8E9FA0B1",
            [ETrackedDeviceProperty.Prop_ConnectedWirelessDongle_String] = "8E9FA0B1C2",
            [ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float] = 0.6f,
            [ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool] = false
        })
    };

    public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) =>
        unDeviceIndex < Devices.Length ? Devices[unDeviceIndex].Class : ETrackedDeviceClass.Invalid;

    /// <summary>
    /// True for every stub device at all times, whereas the runtime reports each device's live
    /// connection.
    /// </summary>
    public bool IsTrackedDeviceConnected(uint unDeviceIndex) => unDeviceIndex < Devices.Length;

    public bool GetBoolTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        Get<bool>(unDeviceIndex, prop, ref pError);

    public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        Get<float>(unDeviceIndex, prop, ref pError);

    public ulong GetUint64TrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        Get<ulong>(unDeviceIndex, prop, ref pError);

    /// <summary>
    /// Fills pchValue and returns the length the value needs, its terminating zero included.
    /// </summary>
    public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue,
        uint unBufferSize, ref ETrackedPropertyError pError)
    {
        // unBufferSize is ignored here. The binding writes at most that many characters and
        // reports TrackedProp_BufferTooSmall when the value doesn't fit.
        var value = Get<string>(unDeviceIndex, prop, ref pError) ?? "";
        pchValue.Clear().Append(value);
        return (uint)value.Length + 1;
    }

    private static T Get<T>(uint index, ETrackedDeviceProperty prop, ref ETrackedPropertyError error)
    {
        if (index < Devices.Length && Devices[index].Properties.TryGetValue(prop, out var value))
        {
            error = ETrackedPropertyError.TrackedProp_Success;
            return (T)value;
        }
        error = ETrackedPropertyError.TrackedProp_UnknownProperty;
        return default;
    }
}
