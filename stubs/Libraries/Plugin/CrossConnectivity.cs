// Stand-in for Xam.Plugin.Connectivity (not served here): CrossConnectivity.Current.IsConnected,
// answered from this machine's network interfaces.
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Abstractions.IConnectivity Current { get; } = new Connectivity();

        class Connectivity : Abstractions.IConnectivity
        {
            public bool IsConnected => NetworkInterface.GetIsNetworkAvailable();
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}
