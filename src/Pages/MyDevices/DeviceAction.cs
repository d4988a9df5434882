namespace ZalraDex.Pages.MyDevices;

/// <summary>Pending connect / disconnect operation for one device-group pair.</summary>
internal sealed record DeviceAction(string GroupId, string DeviceKey);
