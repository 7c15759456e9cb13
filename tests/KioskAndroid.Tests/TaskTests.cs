/*
 * Drives the kiosk's freeze, midnight and Wi-Fi checks against a local Server, setting time and
 * network state through the static Device. Each reload case checks the request line the server
 * received, whose refreshReason names the trigger, and that the page's fragment survives the
 * reload.
 */
using System;
using Android;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Xunit;

namespace KioskAndroid.Tests
{
	public class TaskTests
	{
		/// <summary>
		/// Builds a Unix-millisecond timestamp string from secondsAgo before the device clock, in
		/// the form the page reports through getTimestamp.
		/// </summary>
		static string Heartbeat(double secondsAgo) => Device.Now.AddSeconds(-secondsAgo).ToUnixTimeMilliseconds().ToString();

		[Fact]
		public void FreezeTaskBlanksAPageWhoseHeartbeatIsOver120SecondsOldThenReloadsIt()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start();
			var page = server.Root + "/display.mvc/show/1?id=7#top";
			kiosk.LoadUrl(page);

			// A heartbeat 120.5 s old leaves the page alone, while one 121.5 s old blanks it, so
			// the cut-off lies between the two.
			Kiosk.Page("getTimestamp", Heartbeat(120.5));
			kiosk.CheckFreezeTask.Run();
			Assert.Equal(page, kiosk.WebView.Url);

			Kiosk.Page("getTimestamp", Heartbeat(121.5));
			Device.RunDue();
			Assert.Equal("about:blank", kiosk.WebView.Url);
			kiosk.CheckFreezeTask.Run();
			// The reason is appended to the existing id=7 query with &. The fragment is not sent
			// to the server, yet it is kept in the WebView URL.
			Assert.Equal("GET /display.mvc/show/1?id=7&refreshReason=KioskAndroidFreeze", server.Last);
			Assert.EndsWith("#top", kiosk.WebView.Url);
		}

		[Fact]
		public void FreezeTaskInVisitorModeReplacesTheFailPageWithTheConfiguredUrl()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start(("VISITOR_MODE", true), ("URL", server.Root + "/display.mvc/show/4"));
			// Nothing answers on loopback port 1, so the freeze check shows the fail page; once
			// the clock is 130 s on, it loads the configured URL rather than the failed one.
			kiosk.LoadUrl("http://127.0.0.1:1/display.mvc/show/4");
			kiosk.CheckFreezeTask.Run();
			Assert.Equal(Constants.FailUrl, kiosk.WebView.Url);

			Device.ClockOffset = TimeSpan.FromSeconds(130);
			kiosk.CheckFreezeTask.Run();
			Assert.Equal(server.Root + "/display.mvc/show/4", kiosk.WebView.Url);
		}

		[Fact]
		public void MidnightTaskReloadsOnANewDayWhenEnabled()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start(("MIDNIGHT", false));
			kiosk.LoadUrl(server.Root + "/display.mvc/show/1#top");
			Device.ClockOffset = TimeSpan.FromDays(1);
			kiosk.CheckMidnightTask.Run();
			// With MIDNIGHT off, a new day adds no request beyond the first load.
			Assert.Single(server.Requests);

			Kiosk.Set(("MIDNIGHT", true));
			kiosk.CheckMidnightTask.Run();
			// Two runs on the same new day give just one reload.
			kiosk.CheckMidnightTask.Run();
			Assert.Equal(2, server.Requests.Count);
			Assert.Equal("GET /display.mvc/show/1?refreshReason=KioskAndroidFreeze", server.Last);
			Assert.EndsWith("#top", kiosk.WebView.Url);
		}

		[Fact]
		public void LosingWifiFlashesTheStatusIconAndGettingItBackReloads()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start();
			kiosk.LoadUrl(server.Root + "/display.mvc/show/1#top");

			Device.AccessPointInRange = false;
			Assert.Equal(Resource.Drawable.Wifierror, kiosk.WifiStatusView.ImageResource);
			Assert.Equal("alpha", kiosk.WifiStatusView.Animation.Kind);

			Device.AccessPointInRange = true;
			Assert.Equal(0, kiosk.WifiStatusView.ImageResource);
			Assert.Null(kiosk.WifiStatusView.Animation);
			Assert.Equal("GET /display.mvc/show/1?refreshReason=KioskAndroidWiFiReconnect", server.Last);
			Assert.EndsWith("#top", kiosk.WebView.Url);

			// RunDue turns Wi-Fi back on and connects, and a later Disconnect is undone by one run
			// of CheckWifiConnectionTask.
			Device.WifiEnabled = false;
			Device.RunDue();
			Assert.True(Device.WifiEnabled && Device.WifiConnected);
			new WifiManager().Disconnect();
			kiosk.CheckWifiConnectionTask.Run();
			Assert.True(Device.WifiConnected);
		}

		[Fact]
		public void WithWifiFeaturesOffNoneOfTheWifiPartActs()
		{
			var kiosk = Kiosk.Start(("wifi_features", false));
			Device.AccessPointInRange = false;
			Assert.Equal(0, kiosk.WifiStatusView.ImageResource);
			Device.WifiEnabled = false;
			kiosk.CheckWifiConnectionTask.Run();
			Assert.False(Device.WifiEnabled);
		}

		[Fact]
		public void WifiStatusIgnoresWifiAwareAndBeforeApi23OnlyTheWifiEntryDecides()
		{
			var kiosk = Kiosk.Start();
			kiosk.SetWifiStatus(false);
			Device.WifiTransport = TransportType.WifiAware;
			// A WifiAware transport does not count as Wi-Fi.
			Assert.False(ConnectionChangeReceiver.CheckWifiStatus(kiosk));
			Assert.Equal(Resource.Drawable.Wifierror, kiosk.WifiStatusView.ImageResource);
			Device.WifiTransport = TransportType.Wifi;
			Assert.True(ConnectionChangeReceiver.CheckWifiStatus(kiosk));

			Device.MobileDataConnected = true;
			Device.AccessPointInRange = false;
			Assert.True(ConnectionChangeReceiver.CheckWifiStatus(kiosk));
			// At Kitkat the same state gives false, so a connected mobile network with the access
			// point out of range no longer passes.
			Build.VERSION.SdkInt = BuildVersionCodes.Kitkat;
			Assert.False(ConnectionChangeReceiver.CheckWifiStatus(kiosk));
		}
	}
}
