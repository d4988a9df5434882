using System.Runtime.CompilerServices;
using ZalraDex.Reactive;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraDex.Tests;

internal static class TestSetup
{
    /// <summary>Points the user's data folder at a temporary one and runs store notifications inline.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // Process id keeps concurrent test runs in separate folders.
        var home = Path.Combine(Path.GetTempPath(), "zalradex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Flushing inline lets assertions see store notifications without waiting on a queue.
        Scheduler.FlushQueuer = flush => flush();
    }
}
