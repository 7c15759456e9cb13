/*
 * Hosts the settings screen in a full-screen, screen-on, immersive window and offers ways to leave
 * it or end the kiosk. OnCreate creates the preferences, records itself in an instance property
 * and a static field, places a SettingsFragment in the frame layout, initialises
 * Xamarin.Essentials and sets the logo. GotoReminder shows a dialog that may store a no-remind
 * flag and then either finishes this activity or calls Exit. Exit cleans up and finishes the kiosk
 * activity and then kills the process. AppVersion joins the version name, the version code and a
 * build time read from the installed APK.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Xamarin.Essentials;

namespace KioskAndroid
{
    [Activity(Label = "@string/app_name", Theme = "@style/KIOSKsettings", Name = "kioskandroid.settingsactivity", LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "android.intent.action.SETTINGS" }, Categories = new[] { Intent.CategoryPreference })]

    public class SettingsActivity : AppCompatActivity
    {
        public SettingsActivity SettingsActivityInstance { get; private set; }
        // Static reference to the latest created settings activity, set in OnCreate and not
        // cleared in this class.
        public static SettingsActivity StaticSettingsActivityInstance;
        private KioskPreferences _kioskPreferences;

        public string AppVersion
        {
            get
            {
                // Below Android P the int VersionCode is used, and from P the LongVersionCode.
                // Both give the form "name (code) buildtime".
                if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                {
                    return PackageManager.GetPackageInfo(PackageName, 0).VersionName + " (" + PackageManager.GetPackageInfo(PackageName, 0).VersionCode + ") " + GetBuildTime();
                }
                return PackageManager.GetPackageInfo(PackageName, 0).VersionName + " (" + PackageManager.GetPackageInfo(PackageName, 0).LongVersionCode + ") " + GetBuildTime();
            }
        }

        // Uses the modification time of the classes.dex entry in the installed APK at SourceDir,
        // formatted as a medium date and time in the default locale. If reading that entry fails,
        // an empty string is returned. Opening the ZIP itself is outside the try.
        private string GetBuildTime()
        {
            ApplicationInfo ai = PackageManager.GetPackageInfo(PackageName, 0).ApplicationInfo;
            string value = string.Empty;
            using (var zf = new Java.Util.Zip.ZipFile(ai.SourceDir))
            {
                try
                {
                    Java.Util.Zip.ZipEntry ze = zf.GetEntry("classes.dex");
                    long time = ze.Time;
                    value = Java.Text.DateFormat.GetDateTimeInstance(Java.Text.DateFormat.Medium, Java.Text.DateFormat.Medium, Java.Util.Locale.Default).Format(new Java.Util.Date(time));
                }
                catch
                {
                    Android.Util.Log.Error(Constants.Tag, "Error retrieving build time");
                }
            }

            return value;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            _kioskPreferences = new KioskPreferences(this);
            SettingsActivityInstance = this;
            StaticSettingsActivityInstance = this;
            base.OnCreate(savedInstanceState);
            
            // These window flags keep the screen on, draw over the whole screen and show the
            // window above the lock screen.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn | WindowManagerFlags.LayoutInScreen | WindowManagerFlags.Fullscreen | WindowManagerFlags.ShowWhenLocked);
            Window.ClearFlags(WindowManagerFlags.ForceNotFullscreen);

            //To hide Statusbar and nav buttons

            View view = Window.DecorView;
            // The existing visibility bits are kept, and the fullscreen, hide-navigation and
            // sticky-immersive bits are ORed in to hide the status and navigation bars.
            int newUiOptions = (int)view.SystemUiVisibility;
            newUiOptions |= (int)SystemUiFlags.Fullscreen;
            newUiOptions |= (int)SystemUiFlags.HideNavigation;
            newUiOptions |= (int)SystemUiFlags.ImmersiveSticky;
            view.SystemUiVisibility = (StatusBarVisibility)newUiOptions;

            SetContentView(Resource.Layout.settingslayout);
            // Replaces whatever occupies settings_frame_layout with a new SettingsFragment tagged
            // "FragmentContainer".
            SupportFragmentManager.BeginTransaction()
               .Replace(Resource.Id.settings_frame_layout, new SettingsFragment(), "FragmentContainer")
               .Commit();

            // Xamarin.Essentials needs this call, together with the permission-result forwarding
            // below.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            SetupView();
        }

        private void SetupView()
        {
            ImageView logo = (ImageView)FindViewById(Resource.Id.logo);
            logo.SetImageResource(Resource.Drawable.KioskLogo);
        }

        // With exit true the whole app is ended through Exit; with false only this activity
        // finishes.
        public void GotoReminder(bool exit)
        {
            Android.App.AlertDialog reminderCheckerDialogue;

            var layout = View.Inflate(this, Resource.Layout.reminder, null);
            var check = (CheckBox)layout.FindViewById(Resource.Id.dontshowreminder);

            using (var reminderDialogueBuilder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(this, Android.Resource.Style.Theme)))
            {
                reminderDialogueBuilder.SetView(layout);
                reminderDialogueBuilder.SetTitle("Reminder");
                // The builder's listener does nothing. The real handler is attached after Show,
                // because GetButton returns the button only once the dialog is shown.
                reminderDialogueBuilder.SetPositiveButton("Ok", (sender, args) => { });
                reminderCheckerDialogue = reminderDialogueBuilder.Create();
            }

            reminderCheckerDialogue.Show();

            // Setting Click replaces the button's own listener, so this handler dismisses the
            // dialog itself.
            reminderCheckerDialogue.GetButton((int)DialogButtonType.Positive).Click += (sender, e) =>
            {
                // An unchecked box leaves any stored no-remind value as it is; only a check sets
                // it to true.
                if (check.Checked)
                {
                    _kioskPreferences.SetNoRemind(true);
                }
                if (exit)
                {
                    Exit();
                }
                else
                {
                    Finish();
                }
                reminderCheckerDialogue.Dismiss();
            }; 
            
        }


        public void Exit()
        {
            if (KioskActivity.KioskActivityInstance != null)
            {
                // The kiosk activity is cleaned up before it is finished, and only when it exists.
                KioskActivity.KioskActivityInstance.ActivityCleanUp();
                KioskActivity.KioskActivityInstance.Finish();
            }
            Finish();
            // Killing the process ends it outright, so no further lifecycle code runs after
            // Finish.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Permission results are forwarded so that Xamarin.Essentials can complete its pending
            // permission requests.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
