/*
 * Settings screen built from the preferences XML, which sits between the kiosk activity and exit.
 * OnCreatePreferences loads the XML and then runs SetupSummary, SetupEvents and SetupPreferences.
 * A shared-preference listener, registered only between OnResume and OnPause, keeps the
 * brightness, URL and token summaries in step with stored values. Click handlers play LED test
 * sounds, switch the wifi radio after a confirmation dialog, and return to KioskActivity or leave
 * the app through SettingsActivity, passing through the reminder screen unless no-remind is set.
 * AD credentials are written to KioskPreferences only when they differ from the stored values.
 */
using Android.Content;
using Android.OS;
using Android.Support.V7.Preferences;
using Android.Views;
using KioskAndroid.Utillity;
using System.Collections.Generic;
using System.Linq;
using Android.Util;
using Android.Widget;
using Android.Net.Wifi;
using Android.App;
using Java.Lang;
using System.Globalization;
using System;

namespace KioskAndroid
{
    public class SettingsFragment : PreferenceFragmentCompat, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        /// <summary>
        /// Holds preference objects captured while they are all still on screen.
        /// ToggleDisplayPreferences can then re-add them after removal, when FindPreference no
        /// longer finds them.
        /// </summary>
        private readonly List<Preference> _displaySpecificPreferences = new List<Preference>();
        /// <summary>
        /// Built during field initialisation from the static SettingsActivity instance, so that
        /// instance must be set before this fragment is constructed.
        /// </summary>
        readonly KioskPreferences _kioskPreferences = new KioskPreferences(SettingsActivity.StaticSettingsActivityInstance);
        readonly AudioPlayer _player = new AudioPlayer(PositionCheckerService.Activity.Setting);

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            // The stored brightness is a fraction string parsed with the invariant culture, so
            // "0.5" parses under any locale and is shown as 50.
            if (key == "KIOSK_BRIGHTNESS")
            {
                if (FindPreference(key) is ListPreference brightnessPreference)
                {
                    brightnessPreference.Summary = "Brightness " + (float.Parse(brightnessPreference.Value, CultureInfo.InvariantCulture.NumberFormat) * 100f).ToString() + "%%";
                }
            }

            // Only URL and SecurityToken mirror their text into the summary. Every other key,
            // brightness included, stops here.
            if (key != "URL" && key != "SecurityToken")
            {
                return;
            }

            if (!(FindPreference(key) is EditTextPreference pref))
            {
                return;
            }

            pref.Summary = pref.Text;
        }

        public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
        {
            AddPreferencesFromResource(Resource.Xml.preferences);
            // SetupSummary is async void, so any steps after its await can run after SetupEvents
            // and SetupPreferences have finished.
            SetupSummary();
            SetupEvents();
            SetupPreferences();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Paired with the unregister in OnPause, so summaries refresh only while the fragment
            // is resumed.
            PreferenceScreen.SharedPreferences.RegisterOnSharedPreferenceChangeListener(this);
        }

        public override void OnPause()
        {
            base.OnPause();
            PreferenceScreen.SharedPreferences.UnregisterOnSharedPreferenceChangeListener(this);
        }

        /// <summary>
        /// Code up to the await on the AD username runs synchronously. The URL, token and version
        /// steps after it run once GetValue completes, or straight away if ADUSERNAME is absent.
        /// </summary>
        private async void SetupSummary()
        {
            if (FindPreference("KIOSK_BRIGHTNESS") is ListPreference brightnessPreference)
            {
                brightnessPreference.Summary = "Brightness " + (float.Parse(brightnessPreference.Value, CultureInfo.InvariantCulture.NumberFormat) * 100f).ToString() + "%%";
                brightnessPreference.PreferenceChange += BrightnessPreferenceChange;
            }
            if (FindPreference("ADPASSWORD") is EditTextPreference adPassword)
            {
                adPassword.PreferenceChange += AdPasswordPreferenceChange;
            }
            if (FindPreference("ADUSERNAME") is EditTextPreference adUsername)
            {
                // The username is loaded from KioskPreferences under a different key than the
                // preference's own key, and it overwrites the preference text.
                var username = await _kioskPreferences.GetValue("Ad_UserName");
                adUsername.Text = username;
                adUsername.Summary = username;
                adUsername.PreferenceChange += AdUsernamePreferenceChange;
            }
            if (FindPreference("URL") is EditTextPreference pref)
            {
                pref.Summary = pref.Text;
            }

            if (FindPreference("SecurityToken") is EditTextPreference token)
            {
                token.Summary = token.Text;
            }

            var appVersion = FindPreference("KIOSK_Version");
            // No null check on the result, so KIOSK_Version must exist in the XML. The title gets
            // the app version appended each time preferences are created.
            appVersion.Title = appVersion.Title + " " + SettingsActivity.StaticSettingsActivityInstance.AppVersion;
        }

        private void SetupEvents()
        {
            // Handlers are attached without null checks, so every key used in this method must
            // exist in the preferences XML.
            var backButton = FindPreference("back");
            backButton.PreferenceClick += BackButton_PreferenceClick;
            var indexButton = FindPreference("index");
            indexButton.PreferenceClick += IndexButton_PreferenceClick;

            var exitButton = FindPreference("exit");
            exitButton.PreferenceClick += ExitButton_PreferenceClick;

            var helpButton = FindPreference("KIOSK_HELP");
            helpButton.PreferenceClick += HelpButton_PreferenceClick;

            FindPreference("wifi_features").PreferenceClick += WifiFeaturesPreferenceClick;
            FindPreference("STOP_LED").PreferenceClick += StopLedPreferenceClick;
            FindPreference("GREEN_LED").PreferenceClick += GreenLedPreferenceClick;
            FindPreference("RED_LED").PreferenceClick += RedLedPreferenceClick;
            FindPreference("VISITOR_MODE").PreferenceClick += ToggleVisitorModeClick;
        }

        void SetupPreferences()
        {
            // Runs before ToggleDisplayPreferences removes anything, while each of these keys can
            // still be found.
            _displaySpecificPreferences.Add(FindPreference("MIDNIGHT"));
            _displaySpecificPreferences.Add(FindPreference("PASSWORD"));
            _displaySpecificPreferences.Add(FindPreference("SecurityToken"));
            _displaySpecificPreferences.Add(FindPreference("audiotest_setting"));
            _displaySpecificPreferences.Add(FindPreference("help_setting"));
            _displaySpecificPreferences.Add(FindPreference("VisitorToken"));
            var checkBoxPref = FindPreference("VISITOR_MODE") as TwoStatePreference;
            // A missing or non-two-state VISITOR_MODE preference is treated as not in visitor
            // mode.
            ToggleDisplayPreferences(checkBoxPref != null && checkBoxPref.Checked);
        }

        void ToggleVisitorModeClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            var checkbox = sender as TwoStatePreference;
            ToggleDisplayPreferences(checkbox != null && checkbox.Checked);
        }

        void ToggleDisplayPreferences(bool isVisitor)
        {
            // Visitor mode hides MIDNIGHT, PASSWORD, SecurityToken and audiotest_setting and shows
            // VisitorToken; the other branch reverses this. Re-added items come from the captured
            // list. Any exception, such as a failed cast or a First with no match, is logged and
            // skips the remaining steps, which can leave the layout partly switched.
            try
            {
                if (isVisitor)
                {
                    var generalSettings = (PreferenceCategory)FindPreference("general_settings");
                    generalSettings.RemovePreference(FindPreference("MIDNIGHT"));
                    generalSettings.RemovePreference(FindPreference("PASSWORD"));
                    generalSettings.AddPreference(_displaySpecificPreferences.First(x => x.Key == "VisitorToken"));
                    var displaySettings = (PreferenceCategory)FindPreference("display_settings");
                    displaySettings.RemovePreference(FindPreference("SecurityToken"));
                    var preferenceScreen = (PreferenceScreen)FindPreference("preferences_screen");
                    preferenceScreen.RemovePreference(FindPreference("audiotest_setting"));
                }
                else
                {
                    var generalSettings = (PreferenceCategory)FindPreference("general_settings");
                    generalSettings.RemovePreference(FindPreference("VisitorToken"));
                    generalSettings.AddPreference(_displaySpecificPreferences.First(x => x.Key == "MIDNIGHT"));
                    generalSettings.AddPreference(_displaySpecificPreferences.First(x => x.Key == "PASSWORD"));
                    var displaySettings = (PreferenceCategory)FindPreference("display_settings");
                    displaySettings.AddPreference(_displaySpecificPreferences.First(x => x.Key == "SecurityToken"));
                    var preferenceScreen = (PreferenceScreen)FindPreference("preferences_screen");
                    preferenceScreen.AddPreference(_displaySpecificPreferences.First(x => x.Key == "audiotest_setting"));
                }
            }
            catch (System.Exception e)
            {
                Log.Info(Constants.Tag, "Error in settings " + e.Message);
            }
        }

        void WifiFeaturesPreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            if (!(sender is TwoStatePreference pref))
            {
                return;
            }

            // The dialog text depends on the switch's new state, but the radio changes only when
            // Ok is pressed.
            var content = new TextView(SettingsActivity.StaticSettingsActivityInstance);
            content.Text = pref.Checked ? "Turning on wifi" : "Disabling wifi features also turns off wifi";
            content.Gravity = GravityFlags.Center;
            AlertDialog wifiWarningDialogue;
            using (var builder = new AlertDialog.Builder(
                new ContextThemeWrapper(SettingsActivity.StaticSettingsActivityInstance, Android.Resource.Style.Theme)))
            {
                builder.SetTitle("Information");
                builder.SetView(content);
                builder.SetPositiveButton("Ok", delegate { });
                wifiWarningDialogue = builder.Create();
            }
            // GetButton returns the button only after Show. Attaching Click sets the button's own
            // listener, so each branch below dismisses the dialog itself.
            wifiWarningDialogue.Show();
            wifiWarningDialogue.GetButton((int)DialogButtonType.Positive).Click += (dialogueSender, dialogArgs) =>
            {
                var wifimanager = (WifiManager) KioskActivity.KioskActivityInstance.GetSystemService(Context.WifiService);
                if (pref.Checked)
                {
                    // Turning features on only enables the radio if it is off; the status is not
                    // set here.
                    if (!wifimanager.IsWifiEnabled)
                    {
                        Log.Debug(Constants.Tag, "Turning on wifi features. Enabling wifi");
                        wifimanager.SetWifiEnabled(true);
                    }

                    wifiWarningDialogue.Dismiss();
                    return;
                }

                // Before the radio is switched off, the kiosk activity is given status true
                // through the two-argument SetWifiStatus.
                KioskActivity.KioskActivityInstance.SetWifiStatus(true, true);
                if (wifimanager.IsWifiEnabled)
                {
                    Log.Debug(Constants.Tag, "Turning off wifi features. Disabling wifi");
                    wifimanager.SetWifiEnabled(false);
                }

                wifiWarningDialogue.Dismiss();

            };
        }

        void StopLedPreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            ChangeLed("0_STOP.wav");
        }

        void GreenLedPreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            ChangeLed("5_GREEN.wav");
        }

        void RedLedPreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            ChangeLed("5_RED.wav");
        }

        /// <summary>
        /// All three LED handlers come through here, each passing a different sound file name to
        /// the shared player.
        /// </summary>
        void ChangeLed(string ledCommand)
        {
            Log.Debug(Constants.Tag, "playing file from settings: " + ledCommand);
            _player.Play(ledCommand);
        }

        async void AdPasswordPreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            // Compares against the value read through the kiosk activity's KioskPreferences and
            // writes through this fragment's own instance; an equal value skips the write.
            var val = await KioskActivity.KioskActivityInstance.KioskPreferences.GetValue("Ad_Password");
            if (val == e.NewValue.ToString())
            {
                e.Handled = true;
                return;
            }

            _kioskPreferences.SetAdPassword(e.NewValue.ToString());
            e.Handled = true;
        }

        async void AdUsernamePreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            // Same compare-then-write pattern as the password, but the summary is also updated so
            // the new username shows at once.
            var val = await KioskActivity.KioskActivityInstance.KioskPreferences.GetValue("Ad_UserName");
            if (val == e.NewValue.ToString())
            {
                e.Handled = true;
                return;
            }
            if (sender is EditTextPreference editTextP)
            {
                editTextP.Summary = e.NewValue.ToString();
            }
            _kioskPreferences.SetAdUserName(e.NewValue.ToString());
            e.Handled = true;
        }

        void BrightnessPreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
        {
            if (sender is Preference pref)
            {
                // The value is a fraction, so "1" gives 100 and shows the battery warning, while
                // "0.5" gives 50 and shows no warning.
                var input = (float.Parse(e.NewValue.ToString(), CultureInfo.InvariantCulture.NumberFormat)) * 100;
                
                pref.Summary = "Brightness " + input.ToString() + "%%";
                if (input == 100)
                {
                    ShowBrightnessWarning();
                }
            }
            e.Handled = true;
        }

        void ExitButton_PreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            // PositionCheckerService is stopped through the application context before either the
            // reminder screen or the exit.
            var stopService = new Intent(SettingsActivity.StaticSettingsActivityInstance.ApplicationContext, typeof(PositionCheckerService));
            SettingsActivity.StaticSettingsActivityInstance.ApplicationContext.StopService(stopService);

            if (!_kioskPreferences.IsNoRemind())
            {
                // The reminder screen is passed true on this exit path and false from
                // StartKioskActivity.
                SettingsActivity.StaticSettingsActivityInstance.GotoReminder(true);
            }
            else
            {
                SettingsActivity.StaticSettingsActivityInstance.Exit();
            }

            e.Handled = true;
        }

        void HelpButton_PreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            StartKioskActivity(Constants.WelcomeUrl, true);
            e.Handled = true;
        }

        void BackButton_PreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            // An empty URL leaves the stored latest URL unchanged, and the kiosk reopens with
            // UpdateWebView set to false.
            StartKioskActivity("", false);
            e.Handled = true;
        }

        void IndexButton_PreferenceClick(object sender, Preference.PreferenceClickEventArgs e)
        {
            var preference = FindPreference("URL") as EditTextPreference;
            if (preference != null)
            {
                // Reopens the kiosk on the URL entered in the URL preference, if that preference
                // exists.
                StartKioskActivity(preference.Text, true);
            }

            e.Handled = true;
        }

        void StartKioskActivity(string url, bool updateWebView)
        {
            // Records the kiosk as the latest activity before the settings screen closes.
            PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Kiosk;
            // Used without a null check, so the kiosk activity must still exist.
            var kiosk = KioskActivity.KioskActivityInstance;
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (!url.ToLower().StartsWith("http://") &&
                    !url.ToLower().StartsWith("https://") &&
                    !url.ToLower().StartsWith("file:"))
                {
                    url = "http://" + url;
                }

                Log.Debug(Constants.Tag, "StartKioskActivity Setting latest successful URL: " + url);
                _kioskPreferences.SetLatestSuccessfulUrl(url, updateWebView);
            }

            kiosk.UpdateWebView = updateWebView;
            // Unless no-remind is set, the reminder screen is shown instead of closing settings
            // directly.
            if (!_kioskPreferences.IsNoRemind())
            {
                SettingsActivity.StaticSettingsActivityInstance.GotoReminder(false);
            }
            else
            {
                SettingsActivity.StaticSettingsActivityInstance.Finish();
            }
        }

        void ShowBrightnessWarning()
        {
            var content = new TextView(SettingsActivity.StaticSettingsActivityInstance) { Text = "Setting the brightness to maximum can cause battery to drain. Consider a lower brightness setting" };
            content.Gravity = GravityFlags.Center;
            AlertDialog brightnessWarningDialogue;
            using (var builder = new AlertDialog.Builder(
                new ContextThemeWrapper(SettingsActivity.StaticSettingsActivityInstance, Android.Resource.Style.Theme)))
            {
                builder.SetView(content);
                builder.SetTitle("Warning");
                builder.SetPositiveButton("Ok", delegate { });
                brightnessWarningDialogue = builder.Create();
            }
            brightnessWarningDialogue.Show();
            // Same pattern as the wifi dialog: the handler is attached after Show, and it
            // dismisses the dialog itself.
            brightnessWarningDialogue.GetButton((int)DialogButtonType.Positive).Click += (sender, e) => brightnessWarningDialogue.Dismiss();
        }
    }
}
