/*
 * Exposes three methods to page script through the WebView JavaScript interface: getTimestamp,
 * initQrScan and playAndroidSound. getTimestamp stores a millisecond time in the kiosk activity's
 * LastTimestampChecked, which CheckFreezeTask compares with the current time to detect a frozen
 * page. The other two pass requests to the kiosk activity's QR scan and to an AudioPlayer owned by
 * Kiosk. Each method catches and logs its own exception type.
 */
using System;
using Android.Webkit;
using Android.Util;
using Java.Interop;
using Java.Lang;
using Java.Util;
using KioskAndroid.Utillity;

namespace KioskAndroid.Utillity
{
    public class JavascriptApi : Java.Lang.Object
    {
        /// <summary>
        /// Tagged Kiosk, so sounds play only while PositionCheckerService.LatestActivity is Kiosk.
        /// </summary>
        private readonly AudioPlayer _player = new AudioPlayer(PositionCheckerService.Activity.Kiosk);

        [Export("getTimestamp")]
        [JavascriptInterface]
        public void GetTimeStamp(string timestamp)
        {
            try
            {
                var calendar = Calendar.GetInstance(Java.Util.TimeZone.Default);
                // The string must be a decimal count of milliseconds; "125000", for example, sets
                // 125 s after the epoch. Non-numeric text throws NumberFormatException and leaves
                // the previous timestamp in place, so the freeze check keeps measuring from the
                // last good value.
                var ms = Long.ValueOf(timestamp);
                calendar.TimeInMillis = (long)ms;
                Log.Debug(Constants.Tag, "check KIOSKBrowser, lastTimestampChecked in ms: " + calendar.TimeInMillis);
                KioskActivity.KioskActivityInstance.LastTimestampChecked = calendar;
            }
            catch (NumberFormatException e)
            {
                Log.Error(Constants.Tag, e.Message ?? "");
                Log.Debug(Constants.Tag, "check KIOSKBrowser in exception, inner html is: " + timestamp);
                Log.Debug(Constants.Tag,
                    "check KIOSKBrowser in exception, lastTimestampChecked in ms: " +
                    KioskActivity.KioskActivityInstance.LastTimestampChecked);
            }
        }

        [Export("initQrScan")]
        [JavascriptInterface]
        public void InitQrScan(string cancelText)
        {
            try
            {
                // Only Java exceptions are caught and logged here.
                KioskActivity.KioskActivityInstance.TriggerQrScan(cancelText);
            }    
            catch (Java.Lang.Exception e)
            {
                Log.Error(Constants.Tag, e.Message ?? "");
            }
        }      

        [Export("playAndroidSound")]
        [JavascriptInterface]
        public void PlayAndroidSound(string file)
        {
            try
            {
                // Parse errors from a malformed file string surface here and are logged rather
                // than returned to the page.
                _player.Play(file);
            }
            catch (System.Exception e)
            {
                Log.Error(Constants.Tag, e.Message ?? "");
            }
        }
    }
}
