/*
 * Shows Wi-Fi status on the kiosk activity's status icon and reloads the last finished page when
 * the connection comes back. The constructor captures whether a connection is available and a
 * force flag. Run reads and writes the activity's LastisWifiConnectionAvailable flag so that only
 * the first "available" report after an "unavailable" one triggers the reload.
 */
using System;
using Android.Graphics;
using Android.Views.Animations;
using Android.Widget;
using KioskAndroid.Utillity;
using Java.Lang;
using Console = System.Console;
using Uri = System.Uri;

namespace KioskAndroid.Runnables
{
    public class AnimationTask : Java.Lang.Object, IRunnable
    {
        public AnimationTask(bool isWifiConnectionAvailable, bool forceSet = false)
        {
            IsWifiConnectionAvailable = isWifiConnectionAvailable;
            // ForceSet lets Run proceed even when Wi-Fi features are disabled in the preferences.
            ForceSet = forceSet;
        }

        private bool IsWifiConnectionAvailable { get; set; }

        private bool ForceSet { get; set; }

        public void Run()
        {
            // When Wi-Fi features are off and the task is not forced, Run returns at once and
            // leaves the icon and flag untouched.
            if (!KioskActivity.KioskActivityInstance.KioskPreferences.AreWifiFeaturesEnabled() && !ForceSet) return;

            if (IsWifiConnectionAvailable)
            {
                KioskActivity.KioskActivityInstance.WifiStatusView.SetImageBitmap(null);
                KioskActivity.KioskActivityInstance.WifiStatusView.ClearAnimation();

                // Repeated "available" reports find the flag already true and skip the reload, so
                // the page is reloaded once per reconnect.
                if (KioskActivity.KioskActivityInstance.WebView != null && !KioskActivity.KioskActivityInstance.LastisWifiConnectionAvailable)
                {
                    var uri = new Uri(KioskActivity.KioskActivityInstance.KioskPreferences.GetLatestSuccessfulUrl());

                    // Any existing refreshReason is removed before the new one is added, so the
                    // parameter appears once; for example "?refreshReason=X" becomes
                    // "?refreshReason=KioskAndroidWiFiReconnect".
                    var queryValues = HttpUtility.ParseQueryString(uri.Query);
                    if (queryValues.ContainsKey("refreshReason"))
                    {
                        queryValues.Remove("refreshReason");
                    }
                    queryValues.Add("refreshReason", "KioskAndroidWiFiReconnect");

                    // The URL is rebuilt from its parts around the new query; uri.Fragment already
                    // carries its leading "#".
                    var loadUrl = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath + "?" + queryValues + uri.Fragment;
                    KioskActivity.KioskActivityInstance.LoadUrl(loadUrl);
                    KioskActivity.KioskActivityInstance.LastisWifiConnectionAvailable = true;

                }
            }
            else
            {
                // With no connection the error image flashes, and the flag is cleared so the next
                // "available" report reloads the page.
                KioskActivity.KioskActivityInstance.WifiStatusView.SetImageResource(Resource.Drawable.Wifierror);

                Animation animation = AnimationUtils.LoadAnimation(
                        KioskActivity.KioskActivityInstance.ApplicationContext, Resource.Animation.wifi_error_flashing_animation);

                KioskActivity.KioskActivityInstance.WifiStatusView.StartAnimation(animation);
                KioskActivity.KioskActivityInstance.LastisWifiConnectionAvailable = false;
            }
        }
    }
}
