using Microsoft.UI.Xaml;

namespace ZalraDex;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ => new ZalraDexApplication());
    }
}
