using Android;
using Android.Content;
using Android.OS;
using Xunit;

namespace KioskAndroid.Tests
{
	public class WatchdogTests
	{
		[Fact]
		public void ServiceWakesTheScreenAndBringsTheKioskBackInKioskMode()
		{
			var kiosk = Kiosk.Start(("KIOSK_MODE", true));
			Device.ScreenOn = false;
			Assert.True(Kiosk.WaitFor(() => Device.ScreenOn));

			Build.VERSION.SdkInt = BuildVersionCodes.Kitkat;
			Device.PressHome();
			Assert.True(Kiosk.WaitFor(() => !Device.HomeInFront));
			Assert.Same(kiosk, Device.Top);
		}

		[Fact]
		public void ServiceLeavesTheHomeScreenInFrontUnlessItMustRelaunch()
		{
			var kiosk = Kiosk.Start();
			Build.VERSION.SdkInt = BuildVersionCodes.Kitkat;
			Device.PressHome();
			Assert.False(Kiosk.WaitFor(() => !Device.HomeInFront, 5));

			Kiosk.Set(("KIOSK_MODE", true));
			PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Setting;
			Assert.False(Kiosk.WaitFor(() => !Device.HomeInFront, 5));

			// From API 21 the app's own task is read, and its top is still the kiosk.
			PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Kiosk;
			Build.VERSION.SdkInt = BuildVersionCodes.P;
			Assert.False(Kiosk.WaitFor(() => !Device.HomeInFront, 5));

			Build.VERSION.SdkInt = BuildVersionCodes.Kitkat;
			kiosk.StopService(new Intent(kiosk, typeof(PositionCheckerService)));
			Assert.False(PositionCheckerService.IsRunning);
			Assert.False(Kiosk.WaitFor(() => !Device.HomeInFront, 5));
		}
	}
}
