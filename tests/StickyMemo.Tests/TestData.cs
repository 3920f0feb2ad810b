using System.Runtime.CompilerServices;

// The services are singletons over one data folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StickyMemo.Tests;

/// <summary>
/// Points the program's data folder (LocalApplicationData, which is XDG_DATA_HOME here) at a
/// folder of the tests' own before any service is created, so no test touches a user's data.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "stickymemo-tests-" + Environment.ProcessId);

    public static string AppFolder => Path.Combine(Root, "StickyMemo");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
    }
}
