using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ZalraDex;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // awaits in pages and stores come back to the UI thread
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new ZalraDexApplication();
        });
    }
}
