// STAND-IN for the Windows registry on other systems (Microsoft.Win32, only what FidoServerBinding calls): each key is
// a folder under registry/HKLM beside the program, each value a file holding its text.
namespace Microsoft.Win32;

public enum RegistryValueKind { String = 1, DWord = 4 }

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(AppContext.BaseDirectory, "registry", "HKLM"));
}

public sealed class RegistryKey(string folder) : IDisposable
{
    public RegistryKey? CreateSubKey(string subkey)
    {
        var path = Path.Combine([folder, .. subkey.Split('\\')]);
        Directory.CreateDirectory(path);
        return new RegistryKey(path);
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind) =>
        File.WriteAllText(Path.Combine(folder, name), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));

    // FidoServerBinding only deletes with throwOnMissingValue: false, and File.Delete ignores a missing file.
    public void DeleteValue(string name, bool throwOnMissingValue) => File.Delete(Path.Combine(folder, name));

    public void Dispose() { }
}
