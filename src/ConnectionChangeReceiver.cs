/*
 * Works out whether the device is on a connected wifi network and passes the answer to the kiosk
 * activity through SetWifiStatus. The same static check serves the broadcast callback and any
 * direct caller. While there is no kiosk activity instance, or its wifi features are off, it
 * returns false and updates nothing. From API 23 it inspects the active network; older versions
 * scan every NetworkInfo for a wifi entry.
 */
using Android.App;
using Android.Content;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using Android.Net;

namespace KioskAndroid
{
    public class ConnectionChangeReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // The returned flag is discarded here; the activity learns the status only through
            // SetWifiStatus.
            CheckWifiStatus(context);
        }


        public static bool CheckWifiStatus(Context context)
        {
            if (KioskActivity.KioskActivityInstance == null || !KioskActivity.KioskActivityInstance.KioskPreferences.AreWifiFeaturesEnabled())
            {
                return false;
            }

            var wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
            // A missing WifiManager is treated the same as a wifi radio that is switched off.
            if (wifiManager == null || !wifiManager.IsWifiEnabled)
            {
                KioskActivity.KioskActivityInstance?.SetWifiStatus(false);
                return false; // wifi disabled, regular interrupt
            }

            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // With no active network at all, the device counts as offline even though the wifi
                // radio is on.
                if (connectivityManager.ActiveNetwork == null)
                {
                    KioskActivity.KioskActivityInstance?.SetWifiStatus(false);
                    return false;
                }
                else
                {
                    var networkCapabilities = connectivityManager.GetNetworkCapabilities(connectivityManager.ActiveNetwork);
                    var networkInfo = connectivityManager.GetNetworkInfo(connectivityManager.ActiveNetwork);

                    // A WifiAware transport returns false without calling SetWifiStatus, so the
                    // activity keeps whatever status it showed before.
                    if (networkCapabilities.HasTransport(TransportType.WifiAware))
                    {
                        return false;
                    }
                    else if (networkInfo.IsConnected)
                    {
                        KioskActivity.KioskActivityInstance?.SetWifiStatus(true);
                        // if it connects to mobile data hotspot the response is still connected.
                        return true;
                    }
                    else
                    {
                        KioskActivity.KioskActivityInstance?.SetWifiStatus(false);
                        return false;
                    }
                }
            }
            else
            {
                NetworkInfo[] networkInfos = connectivityManager.GetAllNetworkInfo();
                foreach (NetworkInfo item in networkInfos)
                {
                    // An entry with a null TypeName also counts as wifi. The first matching entry
                    // decides the result, and later entries are never examined.
                    if (item.TypeName == null || (item.TypeName.Contains("WIFI")))
                    {
                        if (item.IsConnected)
                        {
                            KioskActivity.KioskActivityInstance?.SetWifiStatus(true);
                            return true;
                        }
                        else
                        {
                            KioskActivity.KioskActivityInstance?.SetWifiStatus(false);
                            return false;
                        }
                    }
                }
                // Reached only when no entry matched; it returns true without updating the
                // activity.
                return true;
            }

        }
    }
}
