/*
 * Asset page URLs for the error and welcome screens, plus the log tag shared across the app.
 */
namespace KioskAndroid
{
    public static class Constants
    {
        public static string FailUrl = "file:///android_asset/error.html";
        public static string WelcomeUrl = "file:///android_asset/welcome.html";
        public static string Tag = "KIOSKActivity";
    }
}
