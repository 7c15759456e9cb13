using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Preferences;
using Android.Support.V7.Preferences;
using Android.Widget;
using KioskAndroid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KioskAndroid.Tests
{
	/// <summary>
	/// Starts the app as the launcher does, on a freshly booted stand-in device with a data folder of its own.
	/// </summary>
	static class Kiosk
	{
		public static KioskActivity Start(params (string Key, object Value)[] preferences) => Restart(Path.Combine(Path.GetTempPath(), "kiosk-tests", Guid.NewGuid().ToString()), preferences);

		public static KioskActivity Restart(string dataDir, params (string Key, object Value)[] preferences)
		{
			Device.Boot(typeof(Resource).Assembly, dataDir);
			Set(preferences);
			Device.Launch();
			return KioskActivity.KioskActivityInstance;
		}

		public static void Set(params (string Key, object Value)[] preferences)
		{
			var editor = PreferenceManager.GetDefaultSharedPreferences(null).Edit();
			foreach (var (key, value) in preferences)
			{
				_ = value is bool b ? editor.PutBoolean(key, b) : editor.PutString(key, (string)value);
			}
			editor.Commit();
		}

		/// <summary>The page calls window.Android.method(argument).</summary>
		public static void Page(string method, string argument) => KioskActivity.KioskActivityInstance.WebView.CallFromPage("Android", method, argument);

		/// <summary>Runs the main loop until the condition holds or the time is up.</summary>
		public static bool WaitFor(Func<bool> condition, double seconds = 10)
		{
			var time = Stopwatch.StartNew();
			while (!condition() && time.Elapsed.TotalSeconds < seconds)
			{
				Device.RunDue();
				System.Threading.Thread.Sleep(50);
			}
			return condition();
		}

		public static AlertDialog Dialog => Device.Dialogs.LastOrDefault();
		public static void Ok() => Dialog.GetButton(-1).PerformClick();

		/// <summary>Taps the hidden corner and answers the password dialog; the settings' fragment when they opened.</summary>
		public static SettingsFragment OpenSettings(string password = "1234")
		{
			KioskActivity.KioskActivityInstance.FindViewById(Resource.Id.settingsButton).PerformClick();
			((EditText)Dialog.View).Text = password;
			Ok();
			return (Device.Top as SettingsActivity)?.SupportFragmentManager.FindFragmentByTag("FragmentContainer") as SettingsFragment;
		}

		/// <summary>A user's edit of a text or list preference.</summary>
		public static void Edit(Preference preference, string value)
		{
			if (preference.CallChangeListener(value))
			{
				if (preference is ListPreference list)
				{
					list.Value = value;
				}
				else
				{
					((EditTextPreference)preference).Text = value;
				}
			}
		}
	}

	/// <summary>
	/// A web server on 127.0.0.1 that records each request as "METHOD /path?query body".
	/// </summary>
	sealed class Server : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		public readonly List<string> Requests = new List<string>();
		/// <summary>Answers a request itself and returns true, or leaves it to the plain page.</summary>
		public Func<HttpListenerContext, bool> Handle = context => false;

		public Server()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_listener.Prefixes.Add(Root + "/");
			_listener.Start();
			Task.Run(Serve);
		}

		public string Root { get; }
		public string Last => Requests.Last();

		async Task Serve()
		{
			while (_listener.IsListening)
			{
				var context = await _listener.GetContextAsync();
				var body = new StreamReader(context.Request.InputStream).ReadToEnd();
				lock (Requests)
				{
					Requests.Add((context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body).Trim());
				}
				if (!Handle(context))
				{
					context.Response.OutputStream.Write("<html><body>display</body></html>"u8);
				}
				context.Response.Close();
			}
		}

		public void Dispose() => _listener.Close();
	}
}
