using System.Runtime.CompilerServices;

namespace IxmeTia.Tests;

// Points the launcher's data root at a temporary folder before any test touches LauncherData.
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixmetia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("IXMETIA_DATA", Root);
    }

    // A fresh folder under the data root for one test.
    public static string NewFolder()
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
