/*
 * Reads the Windows MachineGuid registry value and returns it through DeviceFingerprint.Hash. A
 * missing, non-string or blank value throws rather than being hashed.
 */
using System;
using ZenbeTra.ActivationCore;
using Microsoft.Win32;

namespace ZenbeTra.Services;

public sealed class WindowsDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    public string GetFingerprintHash()
    {
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null) as string;

        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException("无法读取这台电脑的设备标识。");
        }

        return DeviceFingerprint.Hash(machineGuid);
    }
}
