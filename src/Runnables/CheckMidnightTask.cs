/*
 * Reloads the kiosk page once the local day changes. Run performs one check, logs free memory, and
 * then reposts the activity's stored instance of this task every five minutes. The current day of
 * year is compared with _lastTimeChecked, which moves only when ReloadBrowser gets past its
 * preference check. The reload prefers the last successful URL and tags non-file URLs with a
 * refreshReason.
 */
using Android.App;
using Android.Content;
using Android.Util;
using System;
using System.Collections.Generic;
using KioskAndroid.Utillity;
using Java.Lang;
using Java.Util;

namespace KioskAndroid.Runnables
{
    public class CheckMidnightTask : Java.Lang.Object, IRunnable
    {
       
        public void Run()
        {
            CheckMidnightAndUpdate();
            Log.Debug(Constants.Tag, "check KIOSKBrowser midnight, available free memory: " + Java.Lang.Runtime.GetRuntime().FreeMemory() + " bytes");
            KioskActivity.KioskActivityInstance.Handler.PostDelayed(KioskActivity.KioskActivityInstance.CheckMidnightTask, 300000); // 5 minutes
        }

        /// <summary>
        /// Time of the last midnight reload, starting at construction; only its day of year is
        /// compared.
        /// </summary>
        private Calendar _lastTimeChecked = Calendar.GetInstance(Java.Util.TimeZone.Default);

        private void CheckMidnightAndUpdate()
        {
            Log.Debug(Constants.Tag, "check KIOSKBrowser midnight");

            var c = Calendar.GetInstance(Java.Util.TimeZone.Default);

            // update cache if midnight (new day) but only if kioskactivity window is open
            if (IsKioskActivityOnTop() && c.Get(CalendarField.DayOfYear) != _lastTimeChecked.Get(CalendarField.DayOfYear))
            {
               ReloadBrowser();
            }
        }

        private void ReloadBrowser() {
            // With midnight reload disabled, this returns before _lastTimeChecked moves, so every
            // later check on the new day calls in here again and returns.
            if (!KioskActivity.KioskActivityInstance.KioskPreferences.IsReloadAtMidnightEnabled()) return;

            Log.Debug(Constants.Tag, "check KIOSKBrowser midnight, different day, url is: " + KioskActivity.KioskActivityInstance.WebView.Url);
            // Updating the reference before loading limits the reload to once per day while the
            // feature is enabled.
            _lastTimeChecked = Calendar.GetInstance(Java.Util.TimeZone.Default);
            var urlToBeLoaded = KioskActivity.KioskActivityInstance.WebView.Url;
            if (!string.IsNullOrEmpty(KioskActivity.KioskActivityInstance.KioskPreferences.GetLatestSuccessfulUrl().Trim()))
            {
                urlToBeLoaded = KioskActivity.KioskActivityInstance.KioskPreferences.GetLatestSuccessfulUrl();
            }

            // File URLs are loaded unchanged. Other URLs have refreshReason set to
            // KioskAndroidFreeze, replacing any earlier value.
            if (!urlToBeLoaded.StartsWith("file"))
            {
                Log.Debug(Constants.Tag, "check midnight, adding refresh reason to url: " + urlToBeLoaded);
                var uri = new System.Uri(urlToBeLoaded);


                var queryValues = HttpUtility.ParseQueryString(uri.Query);
                if (queryValues.ContainsKey("refreshReason"))
                {
                    queryValues.Remove("refreshReason");
                }
                queryValues.Add("refreshReason", "KioskAndroidFreeze");

                urlToBeLoaded = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath + "?" + queryValues + uri.Fragment;
            }

            KioskActivity.KioskActivityInstance.LoadUrl(urlToBeLoaded);
        }
        /// <summary>
        /// Uses the same top-activity test as CheckFreezeTask: the first app task must show
        /// KioskActivity or a QrFragmentActivity. The test returns false when no app task exists,
        /// from Lollipop on.
        /// </summary>
        private bool IsKioskActivityOnTop()
        {
            var am = (ActivityManager)KioskActivity.KioskActivityInstance.GetSystemService(Context.ActivityService);
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                var taskInfo = am.AppTasks;
                return taskInfo.Count > 0 && (((taskInfo[0].TaskInfo.TopActivity.ToString()).Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.KioskActivity}", StringComparison.OrdinalIgnoreCase))
                    || (taskInfo[0].TaskInfo.TopActivity.ToString()).EndsWith(".QrFragmentActivity}", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var taskInfo = am.GetRunningTasks(1);
                return ((taskInfo[0].TopActivity.ToString()).Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.KioskActivity}", StringComparison.OrdinalIgnoreCase))
                    || (taskInfo[0].TopActivity.ToString()).EndsWith(".QrFragmentActivity}", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
