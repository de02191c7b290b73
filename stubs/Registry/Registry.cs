// STAND-IN for the Windows registry (Microsoft.Win32.Registry), which cannot be had off Windows.
// The browser host compiles it in only when it is not built on Windows. Keys are folders and values
// are files under <application data>/MELLATRA/registry; it holds only what RegistryInstaller calls.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey CurrentUser { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLATRA", "registry", "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey : IDisposable
{
    // A key's default value, the one set with a null name
    private const string DefaultValueFile = "(Default)";

    private readonly string _folder;

    public RegistryKey(string folder) => _folder = folder;

    public RegistryKey? CreateSubKey(string subkey, bool writable)
    {
        string folder = SubKeyFolder(subkey);
        Directory.CreateDirectory(folder);
        return new RegistryKey(folder);
    }

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        string folder = SubKeyFolder(subkey);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException($"Cannot delete a subkey tree because the subkey does not exist: {subkey}");
    }

    public void SetValue(string? name, object value) =>
        File.WriteAllText(Path.Combine(_folder, name ?? DefaultValueFile), value.ToString());

    public void Dispose() { }

    private string SubKeyFolder(string subkey) =>
        Path.Combine(_folder, subkey.Replace('\\', Path.DirectorySeparatorChar));
}
