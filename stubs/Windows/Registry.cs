// Pengganti registry Windows (Microsoft.Win32) di sistem lain: hanya MachineGuid di
// HKLM\SOFTWARE\Microsoft\Cryptography, diambil dari /etc/machine-id; kunci dan nilai lain tidak ada.
namespace Microsoft.Win32;

internal enum RegistryHive { LocalMachine }

internal enum RegistryView { Registry64 }

internal sealed class RegistryKey : IDisposable
{
    private const string KunciKriptografi = "SOFTWARE\\Microsoft\\Cryptography";
    private readonly string _jalur;

    private RegistryKey(string jalur) => _jalur = jalur;

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new("");

    public RegistryKey? OpenSubKey(string name)
    {
        var jalur = _jalur.Length == 0 ? name : _jalur + "\\" + name;
        return string.Equals(jalur, KunciKriptografi, StringComparison.OrdinalIgnoreCase) ? new(KunciKriptografi) : null;
    }

    public object? GetValue(string name)
    {
        if (_jalur != KunciKriptografi || !string.Equals(name, "MachineGuid", StringComparison.OrdinalIgnoreCase)
            || !File.Exists("/etc/machine-id")) return null;
        return Guid.Parse(File.ReadAllText("/etc/machine-id").Trim()).ToString();
    }

    public void Dispose() { }
}
