/*
 * Every 60 seconds, while Wi-Fi features are enabled, turns Wi-Fi on if it is off and asks the
 * WifiManager to reconnect when no connected network is found. Run performs the check and then
 * reposts itself on the activity's Handler. From Android M only the active network is examined. On
 * older versions, every network entry typed WIFI or without a type name is checked, and a
 * disconnected one triggers a full off/on cycle before reconnecting.
 */
using Android.Util;
using Android.Net;
using Console = System.Console;
using Log = Android.Util.Log;

namespace KioskAndroid.Runnables
{
    public class CheckWifiConnectionTask : Java.Lang.Object, Java.Lang.IRunnable
    {
        public void Run()
        {
            CheckWifiConnection();
            // The task reposts itself even when the check returned early, so enabling Wi-Fi
            // features later takes effect within 60 s.
            KioskActivity.KioskActivityInstance.Handler.PostDelayed(KioskActivity.KioskActivityInstance.CheckWifiConnectionTask, 60000);
        }

        private void CheckWifiConnection()
        {
            if (!KioskActivity.KioskActivityInstance.KioskPreferences.AreWifiFeaturesEnabled()) return;

            var manager = (Android.Net.Wifi.WifiManager)KioskActivity.KioskActivityInstance.GetSystemService(Android.Content.Context.WifiService);

            if (!manager.IsWifiEnabled)
            {
                Log.Debug(Constants.Tag, "Wifi not enabled... Enabling");
                // Wi-Fi is switched on first, so the reconnect below has an enabled adapter to
                // work with.
                manager.SetWifiEnabled(true);
            }

            var connectivityManager = (ConnectivityManager)KioskActivity.KioskActivityInstance.GetSystemService(Android.Content.Context.ConnectivityService);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {
                // Reconnect is tried with no active network, or when the active one is not
                // connected.
                if (connectivityManager.ActiveNetwork == null )
                {
                    manager.Reconnect();
                    return;
                }

                var capabilities = connectivityManager.GetNetworkCapabilities(connectivityManager.ActiveNetwork);
                var networkInfo = connectivityManager.GetNetworkInfo(connectivityManager.ActiveNetwork);
                // An active network with the Wi-Fi Aware transport ends the check without a
                // reconnect.
                if (capabilities.HasTransport(TransportType.WifiAware))
                {
                    return;
                }
                // The active network is checked whatever its transport, so a connected non-Wi-Fi
                // network also stops the reconnect.
                if (networkInfo.IsConnected)
                {
                    return; // we are allready connected to a network, we dont need to do anything
                }

                Log.Debug(Constants.Tag, "Wifi not Connected... Trying to reconnect");
                manager.Reconnect();
            }
            else
            {
                var networks = connectivityManager.GetAllNetworkInfo();
                foreach (NetworkInfo t in networks)
                {
                    // A missing type name is treated as Wi-Fi.
                    if (t.TypeName == null || t.TypeName.Equals("WIFI"))
                    {
                        if (!t.IsConnected)
                        {
                            Log.Debug(Constants.Tag, "Wifi not Connected... Trying to reconnect");
                            // The disconnect, disable, enable and reconnect cycle runs once for
                            // each matching disconnected entry, so it can repeat within one check.
                            manager.Disconnect();
                            manager.SetWifiEnabled(false);
                            manager.SetWifiEnabled(true);
                            manager.Reconnect();
                        }
                    }
                }
            }
        }
    }
}
