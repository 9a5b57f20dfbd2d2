using System.Runtime.InteropServices;
using Microsoft.Win32;
using Forge.Engine.License;

namespace App;

/// Win32, the SMBIOS board identifier and a registry machine value. Kept out of the licence logic so Lease takes plain values.
static class MachineIdentity
{
    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint sign, uint id, byte[]? buf, uint size);
    private static string ReadRegistryId()
    {
        // The 64-bit view is opened directly, so a 32-bit process reads the same value as a 64-bit
        // one.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Strings.StringTable.GetString80());
        return (key?.GetValue(Strings.StringTable.GetString81()) as string) ?? Strings.StringTable.GetString40();
    }
    private static byte[] ReadSmbiosTable()
    {
        // The first call with no buffer only reports the size needed; zero means the table cannot
        // be read, and an empty array is passed on.
        uint size = GetSystemFirmwareTable(0x52534D42u, 0, null, 0);
        if (size == 0) return [];
        var buffer = new byte[size];
        // A second size that differs from the first counts as a failed read, not a truncated
        // table.
        return GetSystemFirmwareTable(0x52534D42u, 0, buffer, size) == size ? buffer : [];
    }
    /// The hardware identifier, its wrapped form and its parts, each computed once here rather than at every Lease mint.
    public static readonly Lazy<byte[]> MachineHash = new(() => PcId.Hash(ReadRegistryId(), PcId.BoardUuid(ReadSmbiosTable())));
    public static readonly Lazy<byte[]> MachineWrap = new(() => PcId.Wrap(ReadRegistryId(), PcId.BoardUuid(ReadSmbiosTable())));
    public static readonly Lazy<(string Identity, string Brand)> MachineParts = new(() => PcId.Parts(ReadRegistryId(), PcId.BoardUuid(ReadSmbiosTable())));
}
