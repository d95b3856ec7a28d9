// Plain stand-in for the Windows registry, compiled into the app in place of Microsoft.Win32.Registry
// when it is not built on Windows, where .NET has no registry: it holds no keys, so every lookup
// finds nothing.
namespace Microsoft.Win32
{
    /// <summary>
    /// Root keys of the registry.
    /// </summary>
    internal static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey();
    }

    /// <summary>
    /// A key without subkeys or values.
    /// </summary>
    internal sealed class RegistryKey : IDisposable
    {
        public RegistryKey? OpenSubKey(string name) => null;

        public object? GetValue(string name) => null;

        public void Dispose()
        {
        }
    }
}
