namespace ZalraDex.Pages.MyDevices;

/// <summary>My devices — forwarded from MainWindow.</summary>
internal sealed record MyDevicesProps(Action OnBack);
