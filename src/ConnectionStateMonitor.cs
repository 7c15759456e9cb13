/*
 * Follows networks with wifi transport through a ConnectivityManager callback and mirrors their
 * availability into the kiosk activity. Enable registers this callback for the wifi-only request
 * built in the constructor. Disable disposes that request and then unregisters the callback.
 */
using Android.Net;
using Android.Runtime;
using Android.Content;


namespace KioskAndroid
{
    public class ConnectionStateMonitor : ConnectivityManager.NetworkCallback
    {
        readonly NetworkRequest _networkRequest;
        public ConnectionStateMonitor()
        {
            _networkRequest = new NetworkRequest.Builder().AddTransportType(TransportType.Wifi).Build();
        }

        public void Enable(Context context)
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            connectivityManager.RegisterNetworkCallback(_networkRequest, this);
        }

        public void Disable(Context context)
        {
            _networkRequest.Dispose();
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            connectivityManager.UnregisterNetworkCallback(this);
        }

        public override void OnAvailable(Network network)
        {
            // KioskActivityInstance is used without a null check, so the kiosk activity must exist
            // whenever this callback is registered.
            KioskActivity.KioskActivityInstance.SetWifiStatus(true);
        }

        public override void OnLost(Network network)
        {
            KioskActivity.KioskActivityInstance.SetWifiStatus(false);
        }
    }
}
