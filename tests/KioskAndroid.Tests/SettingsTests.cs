/*
 * Works the admin settings screen the way a user does. The tests open it through the password
 * dialog, edit preferences with Kiosk.Edit, click entries and answer the dialogs they raise, then
 * check what reaches the kiosk activity, the device and storage. Leaving through back, index or
 * exit goes through a Reminder dialog first. That dialog can be turned off, after which index and
 * help load straight away.
 */
using System.Linq;
using Android;
using Android.Preferences;
using Android.Support.V7.Preferences;
using Android.Views;
using Android.Widget;
using Xunit;

namespace KioskAndroid.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// Every preference key the settings screen is expected to hold.
		/// </summary>
		static readonly string[] Keys =
		{
			"preferences_screen", "general_settings", "display_settings", "audiotest_setting", "help_setting", "STOP_LED", "GREEN_LED", "RED_LED",
			"back", "index", "exit", "KIOSK_HELP", "KIOSK_Version", "URL", "SecurityToken", "PASSWORD", "MIDNIGHT", "KIOSK_MODE", "wifi_features",
			"VISITOR_MODE", "KIOSK_BRIGHTNESS", "ADUSERNAME", "ADPASSWORD"
		};

		/// <summary>
		/// Clicks an entry that leaves the settings, checks the Reminder dialog appears, optionally
		/// ticks its don't-show-again box, and confirms.
		/// </summary>
		static void LeaveThroughReminder(SettingsFragment settings, string key, bool dontShowAgain = false)
		{
			settings.FindPreference(key).PerformClick();
			Assert.Equal("Reminder", Kiosk.Dialog.Title);
			if (dontShowAgain)
			{
				Kiosk.Dialog.View.FindViewById(Resource.Id.dontshowreminder).PerformClick();
			}
			Kiosk.Ok();
		}

		[Fact]
		public void AdminPasswordOpensTheSettingsWithEveryPreference()
		{
			var kiosk = Kiosk.Start();
			// A wrong password shows a toast, opens no settings, and leaves the kiosk on top.
			Assert.Null(Kiosk.OpenSettings("4321"));
			Assert.Equal("Wrong password", Device.Toasts[^1]);
			Assert.Same(kiosk, Device.Top);

			var settings = Kiosk.OpenSettings();
			// Opening the settings marks them as the latest activity for the position checker
			// service.
			Assert.Equal(PositionCheckerService.Activity.Setting, PositionCheckerService.LatestActivity);
			Assert.Equal(Resource.Drawable.KioskLogo, ((ImageView)Device.Top.FindViewById(Resource.Id.logo)).ImageResource);
			Assert.All(Keys, key => Assert.NotNull(settings.FindPreference(key)));
			// The title is "Version", the version name, the code in parentheses, then a US-style
			// month-day-year and a 12-hour time.
			Assert.Matches(@"^Version 1\.0 \(1\) \w{3} \d{1,2}, \d{4} \d{1,2}:\d\d:\d\d [AP]M$", settings.FindPreference("KIOSK_Version").Title);
		}

		[Fact]
		public void EditsShowInTheSummariesAndTheBrightnessReachesTheKiosk()
		{
			var kiosk = Kiosk.Start();
			// Leaves the kiosk on an empty address, which the last assertion expects back as
			// about:blank once the settings close.
			kiosk.LoadUrl("");
			var settings = Kiosk.OpenSettings();
			foreach (var key in new[] { "URL", "SecurityToken" })
			{
				Kiosk.Edit(settings.FindPreference(key), "edited " + key);
				Assert.Equal("edited " + key, settings.FindPreference(key).Summary);
			}
			var brightness = settings.FindPreference("KIOSK_BRIGHTNESS");
			// Brightness is shown as a percentage of the stored fraction: 0.5 gives 50%, 0.25
			// gives 25%.
			Assert.Equal("Brightness 50%", brightness.Summary);
			Kiosk.Edit(brightness, "0.25");
			Assert.Equal("Brightness 25%", brightness.Summary);
			Assert.Empty(Device.Dialogs);
			// Full brightness also raises a Warning dialog, unlike 0.25.
			Kiosk.Edit(brightness, "1.0");
			Assert.Equal("Brightness 100%", brightness.Summary);
			Assert.Equal("Warning", Kiosk.Dialog.Title);
			Kiosk.Ok();

			LeaveThroughReminder(settings, "back");
			Assert.Same(kiosk, Device.Top);
			// The stored brightness only reaches the kiosk's window after the settings are left.
			Assert.Equal(1f, kiosk.Window.Attributes.ScreenBrightness);
			Assert.Equal("about:blank", kiosk.WebView.Url);
		}

		[Fact]
		public void VisitorModeSwitchesWhichPreferencesShow()
		{
			Kiosk.Start();
			var settings = Kiosk.OpenSettings();
			// Preferences shown only outside visitor mode; VisitorToken is shown only inside it.
			var normalOnly = new[] { "MIDNIGHT", "PASSWORD", "SecurityToken", "audiotest_setting" };
			Assert.Null(settings.FindPreference("VisitorToken"));

			settings.FindPreference("VISITOR_MODE").PerformClick();
			Assert.All(normalOnly, key => Assert.Null(settings.FindPreference(key)));
			Assert.NotNull(settings.FindPreference("VisitorToken"));

			settings.FindPreference("VISITOR_MODE").PerformClick();
			Assert.All(normalOnly, key => Assert.NotNull(settings.FindPreference(key)));
			Assert.Null(settings.FindPreference("VisitorToken"));
		}

		[Fact]
		public void WifiFeaturesSwitchTheRadioWhenTheDialogIsConfirmed()
		{
			var kiosk = Kiosk.Start();
			// The wifi status shown by the kiosk starts off while the radio itself is still on.
			kiosk.SetWifiStatus(false);
			var settings = Kiosk.OpenSettings();
			var wifiFeatures = settings.FindPreference("wifi_features");
			wifiFeatures.PerformClick();
			Assert.Equal("Disabling wifi features also turns off wifi", ((TextView)Kiosk.Dialog.View).Text);
			Assert.True(Device.WifiEnabled);
			// Confirming switches the radio off and clears the kiosk's wifi icon.
			Kiosk.Ok();
			Assert.False(Device.WifiEnabled);
			Assert.Equal(0, kiosk.WifiStatusView.ImageResource);

			wifiFeatures.PerformClick();
			Assert.Equal("Turning on wifi", ((TextView)Kiosk.Dialog.View).Text);
			Kiosk.Ok();
			Assert.True(Device.WifiEnabled);
		}

		[Fact]
		public void LightTestButtonsPlayOffGreenAndRed()
		{
			var kiosk = Kiosk.Start();
			var settings = Kiosk.OpenSettings();
			foreach (var key in new[] { "STOP_LED", "GREEN_LED", "RED_LED" })
			{
				settings.FindPreference(key).PerformClick();
			}
			// One sound per button, in click order: STOP, GREEN, RED.
			Assert.Equal(new[] { 1, 6, 11 }, kiosk.LedSounds.Played);
		}

		[Fact]
		public void DirectoryAccountIsKeptInSecureStorage()
		{
			var kiosk = Kiosk.Start();
			var settings = Kiosk.OpenSettings();
			Kiosk.Edit(settings.FindPreference("ADUSERNAME"), "kiosk");
			Kiosk.Edit(settings.FindPreference("ADPASSWORD"), "secret");
			Assert.Equal("kiosk", settings.FindPreference("ADUSERNAME").Summary);
			// The account goes to KioskPreferences' own storage under Ad_ keys, read
			// asynchronously, and never into the default shared preferences.
			Assert.Equal("kiosk", kiosk.KioskPreferences.GetValue("Ad_UserName").Result);
			Assert.Equal("secret", kiosk.KioskPreferences.GetValue("Ad_Password").Result);
			Assert.False(PreferenceManager.GetDefaultSharedPreferences(null).Contains("ADUSERNAME"));

			LeaveThroughReminder(settings, "back");
			// After the settings reopen, the summary is read back from that storage.
			Assert.Equal("kiosk", Kiosk.OpenSettings().FindPreference("ADUSERNAME").Summary);
		}

		[Fact]
		public void StartPageAndHelpLoadThroughTheReminderUntilItIsSwitchedOff()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start();
			var settings = Kiosk.OpenSettings();
			Kiosk.Edit(settings.FindPreference("URL"), server.Root.Substring("http://".Length) + "/display.mvc/show/3");
			LeaveThroughReminder(settings, "index", dontShowAgain: true);
			Assert.Same(kiosk, Device.Top);
			Assert.Equal(server.Root + "/display.mvc/show/3", kiosk.WebView.Url);

			// With the reminder switched off, help loads the welcome page without a dialog.
			Kiosk.OpenSettings().FindPreference("KIOSK_HELP").PerformClick();
			Assert.Empty(Device.Dialogs);
			Assert.Same(kiosk, Device.Top);
			Assert.Equal(Constants.WelcomeUrl, kiosk.WebView.Url);
		}

		[Fact]
		public void ExitStopsTheServiceAndEndsTheApp()
		{
			Kiosk.Start();
			Kiosk.OpenSettings().FindPreference("exit").PerformClick();
			// The service stops on the click, before the Reminder is answered; the app ends only
			// after OK.
			Assert.False(PositionCheckerService.IsRunning);
			Assert.False(Device.Killed);
			Assert.Equal("Reminder", Kiosk.Dialog.Title);
			Kiosk.Ok();
			Assert.True(Device.Killed);
			Assert.Null(Device.Top);
		}
	}
}
