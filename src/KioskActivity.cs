using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Util;
using KioskAndroid.Runnables;
using KioskAndroid.Utillity;

namespace KioskAndroid
{
	/// <summary>
	/// The kiosk screen: one full-screen WebView showing the display page, kept alive by the freeze,
	/// midnight and Wi-Fi tasks. Single-task, so bringing it back never stacks a second kiosk.
	/// </summary>
	[Activity(Label = "@string/app_name", MainLauncher = true, Name = "kioskandroid.KioskActivity", LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class KioskActivity : Activity
	{
		// Sound ids follow the load order: 1 is off, 2-6 green at volume 1-5, 7-11 red at volume 1-5.
		static readonly int[] LedSoundResources =
		{
			Resource.Raw.led_off,
			Resource.Raw.led_green_1, Resource.Raw.led_green_2, Resource.Raw.led_green_3, Resource.Raw.led_green_4, Resource.Raw.led_green_5,
			Resource.Raw.led_red_1, Resource.Raw.led_red_2, Resource.Raw.led_red_3, Resource.Raw.led_red_4, Resource.Raw.led_red_5
		};

		readonly ConnectionChangeReceiver _connectionChangeReceiver = new ConnectionChangeReceiver();
		readonly ConnectionStateMonitor _connectionStateMonitor = new ConnectionStateMonitor();

		public static KioskActivity KioskActivityInstance { get; private set; }
		public KioskPreferences KioskPreferences { get; private set; }
		public WebView WebView { get; private set; }
		public ImageView WifiStatusView { get; private set; }
		public SoundPool LedSounds { get; private set; }
		public Handler Handler { get; } = new Handler();
		public CheckFreezeTask CheckFreezeTask { get; } = new CheckFreezeTask();
		public CheckMidnightTask CheckMidnightTask { get; } = new CheckMidnightTask();
		public CheckWifiConnectionTask CheckWifiConnectionTask { get; } = new CheckWifiConnectionTask();

		/// <summary>
		/// The page's latest heartbeat (getTimestamp); the freeze task compares it with the clock.
		/// </summary>
		public Calendar LastTimestampChecked { get; set; } = Calendar.GetInstance(Java.Util.TimeZone.Default);

		/// <summary>
		/// Starts as connected, so only a loss followed by a reconnect reloads the page.
		/// </summary>
		public bool LastisWifiConnectionAvailable { get; set; } = true;

		/// <summary>
		/// Set by the settings screen; the next resume then loads the latest successful URL.
		/// </summary>
		public bool UpdateWebView { get; set; }

		/// <summary>
		/// Text of the QR screen's cancel button, as the page passed it to initQrScan.
		/// </summary>
		public string CancelText { get; private set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			KioskActivityInstance = this;
			KioskPreferences = new KioskPreferences(this);
			base.OnCreate(savedInstanceState);
			RequestWindowFeature(WindowFeatures.NoTitle);
			Window.AddFlags(WindowManagerFlags.Fullscreen | WindowManagerFlags.KeepScreenOn | WindowManagerFlags.ShowWhenLocked);
			SetContentView(Resource.Layout.kiosklayout);

			WebView = (WebView)FindViewById(Resource.Id.webView);
			WebView.Settings.JavaScriptEnabled = true;
			WebView.SetWebViewClient(new CustomWebViewClient());
			// The page reaches the app as window.Android (see the page contract in the README).
			WebView.AddJavascriptInterface(new JavascriptApi(), "Android");
			WifiStatusView = (ImageView)FindViewById(Resource.Id.wifiStatus);
			FindViewById(Resource.Id.settingsButton).Click += (sender, e) => AskForPassword();

			LedSounds = new SoundPool(1, Stream.Music, 0);
			foreach (var sound in LedSoundResources)
			{
				LedSounds.Load(this, sound, 1);
			}

			RegisterReceiver(_connectionChangeReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
			_connectionStateMonitor.Enable(this);
			if (!PositionCheckerService.IsRunning)
			{
				StartService(new Intent(this, typeof(PositionCheckerService)));
			}

			// Each task re-posts itself after its run.
			Handler.Post(CheckFreezeTask);
			Handler.Post(CheckMidnightTask);
			Handler.Post(CheckWifiConnectionTask);

			LoadUrl(KioskPreferences.GetLatestSuccessfulUrl());
		}

		protected override void OnResume()
		{
			base.OnResume();
			var attributes = Window.Attributes;
			attributes.ScreenBrightness = KioskPreferences.GetBrightness();
			Window.Attributes = attributes;

			if (UpdateWebView)
			{
				UpdateWebView = false;
				LoadUrl(KioskPreferences.GetLatestSuccessfulUrl());
			}
		}

		/// <summary>
		/// Loads on the UI thread; an empty URL blanks the page.
		/// </summary>
		public void LoadUrl(string url)
		{
			RunOnUiThread(() => WebView.LoadUrl(string.IsNullOrEmpty(url) ? "about:blank" : url));
		}

		public void SetWifiStatus(bool isWifiConnectionAvailable, bool forceSet = false)
		{
			RunOnUiThread(() => new AnimationTask(isWifiConnectionAvailable, forceSet).Run());
		}

		public void TriggerQrScan(string cancelText)
		{
			CancelText = cancelText;
			StartActivity(new Intent(this, typeof(QrFragmentActivity)));
		}

		/// <summary>
		/// Hands the scanned text to the page's onQrScanCompleted; an empty text means cancelled.
		/// </summary>
		public void OnQrScanCompleted(string text)
		{
			RunOnUiThread(() => WebView.EvaluateJavascript($"onQrScanCompleted({JsonSerializer.Serialize(text)})", null));
		}

		/// <summary>
		/// Stops the tasks, the Wi-Fi watch and the sounds before the app ends.
		/// </summary>
		public void ActivityCleanUp()
		{
			Handler.RemoveCallbacks(CheckFreezeTask);
			Handler.RemoveCallbacks(CheckMidnightTask);
			Handler.RemoveCallbacks(CheckWifiConnectionTask);
			UnregisterReceiver(_connectionChangeReceiver);
			_connectionStateMonitor.Disable(this);
			LedSounds.Release();
		}

		void AskForPassword()
		{
			var password = new EditText(this) { InputType = InputTypes.ClassText | InputTypes.TextVariationPassword };
			AlertDialog passwordDialogue;
			using (var builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Android.Resource.Style.Theme)))
			{
				builder.SetTitle("Password");
				builder.SetView(password);
				builder.SetPositiveButton("Ok", (sender, args) => OpenSettings(password.Text));
				passwordDialogue = builder.Create();
			}
			passwordDialogue.Show();
		}

		void OpenSettings(string password)
		{
			if (password != KioskPreferences.GetPassword())
			{
				Toast.MakeText(this, "Wrong password", ToastLength.Short).Show();
				return;
			}

			// Setting pauses the relaunching of the kiosk and lets the settings' light test play.
			PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Setting;
			StartActivity(new Intent(this, typeof(SettingsActivity)));
		}
	}
}
