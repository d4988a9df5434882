using Windows.Networking.Connectivity;

namespace ZalraDex.Services;

/// <summary>Whether this machine reaches the internet now (Windows' connection profile).</summary>
public static class NetworkState
{
    public static bool IsUp
    {
        get
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            return profile is not null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
    }
}
