/*
 * Detects a stalled kiosk page every two minutes and reloads it. Run performs one check and then
 * reposts the activity's stored instance of this task on its Handler, so a single call starts a
 * repeating cycle. In visitor mode the reference time is this task's own _lastTimeChecked, and
 * only a fail or blank page is replaced by the configured URL. Otherwise the reference is the
 * activity's LastTimestampChecked, which page script sets through getTimestamp, so a page that
 * stops reporting is treated as frozen. No reload happens unless the kiosk is the top activity.
 */
using Android.App;
using Android.Content;
using Android.Util;
using System;
using System.Collections.Generic;
using KioskAndroid.Utillity;
using Java.Lang;
using Java.Util;
using Uri = System.Uri;

namespace KioskAndroid.Runnables
{
    public class CheckFreezeTask : Java.Lang.Object, IRunnable
    {

        /// <summary>
        /// Reference time for visitor mode only; it is set at construction and reset after each
        /// visitor-mode reload.
        /// </summary>
        private Calendar _lastTimeChecked = Calendar.GetInstance(Java.Util.TimeZone.Default);

        public void Run()
        {
            CheckFreezeAndUpdate();
            KioskActivity.KioskActivityInstance.Handler.PostDelayed(KioskActivity.KioskActivityInstance.CheckFreezeTask, 120000); // two minutes
        }

        // seems complicated but is to catch frozen webview pages.
        private void CheckFreezeAndUpdate()
        {
            var c = Calendar.GetInstance(Java.Util.TimeZone.Default);

            if (KioskActivity.KioskActivityInstance.KioskPreferences.IsVisitorMode())
            {
                // In visitor mode, any page other than the fail page or about:blank counts as
                // healthy, and the check ends here.
                if (KioskActivity.KioskActivityInstance.WebView.Url != Constants.FailUrl && KioskActivity.KioskActivityInstance.WebView.Url != "about:blank") return;

                if (!IsKioskActivityOnTop() || !IsBrowserFrozen(c, _lastTimeChecked))
                {
                    return;
                }

                KioskActivity.KioskActivityInstance.LoadUrl(KioskActivity.KioskActivityInstance.KioskPreferences.GetUrl());
                // Resetting the reference makes the next visitor-mode reload wait until more than
                // 120 further seconds have passed.
                _lastTimeChecked = Calendar.GetInstance(Java.Util.TimeZone.Default);
            }
            else
            {
                Log.Debug(Constants.Tag, "check KIOSKBrowser freeze");
                if (IsKioskActivityOnTop() && IsBrowserFrozen(c, KioskActivity.KioskActivityInstance.LastTimestampChecked))
                {
                    Log.Debug(Constants.Tag, "check KIOSKBrowser freeze, url is: " + KioskActivity.KioskActivityInstance.WebView.Url);
                    var urlToBeLoaded = KioskActivity.KioskActivityInstance.WebView.Url;
                    // A real URL is reloaded only when the WebView already shows about:blank. Any
                    // other frozen page is first passed to LoadUrl with an empty string, and a
                    // later check finds the blank page.
                    if (urlToBeLoaded != "about:blank")
                    {
                        KioskActivity.KioskActivityInstance.LoadUrl("");
                    }
                    else
                    {
                        // The last successful URL is preferred, and the WebView's current URL is
                        // used when the stored value is blank.
                        if (!string.IsNullOrEmpty(KioskActivity.KioskActivityInstance.KioskPreferences.GetLatestSuccessfulUrl().Trim()))
                        {
                            urlToBeLoaded = KioskActivity.KioskActivityInstance.KioskPreferences.GetLatestSuccessfulUrl();
                        }

                        // File URLs are loaded unchanged. Other URLs get
                        // refreshReason=KioskAndroidFreeze, which replaces any earlier
                        // refreshReason.
                        if (!urlToBeLoaded.StartsWith("file"))
                        {
                            Log.Debug(Constants.Tag, "check freeze, adding refresh reason to url: " + urlToBeLoaded);
                            var uri = new Uri(urlToBeLoaded);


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

                }
                Log.Debug(Constants.Tag, "Done CheckFreezeAndUpdate");
            }
        }

        /// <summary>
        /// Returns true when the two times differ by more than 120 whole seconds, in either
        /// direction. The difference is truncated to seconds, so 121500 ms gives 121 and returns
        /// true, while 120999 ms gives 120 and returns false.
        /// </summary>
        private bool IsBrowserFrozen(Calendar cal1, Calendar cal2)
        {
            const long factor = 1000; // to seconds
            var timeInMilis1 = cal1.TimeInMillis;
            var timeInMilis2 = cal2.TimeInMillis;
            long differenceInMilis = (timeInMilis1 >= timeInMilis2) ?
                (timeInMilis1 - timeInMilis2) : (timeInMilis2 - timeInMilis1);

            var timeDif = differenceInMilis / factor;
            Log.Info(Constants.Tag, "check KIOSKBrowser freeze, timeDifSeconds is: " + timeDif);
            return 120 < timeDif;
        }

        /// <summary>
        /// Compares the top activity of the app's first task with a fixed KioskActivity component
        /// string, or with any name ending in ".QrFragmentActivity}", ignoring case. From Lollipop
        /// it reads AppTasks and returns false when there are none. Older versions read the first
        /// entry of GetRunningTasks(1).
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
