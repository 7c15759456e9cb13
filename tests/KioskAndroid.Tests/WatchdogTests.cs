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

			// From API 21 the app's own task still has the kiosk on top while another app is in front.
			Device.PressHome();
			Assert.True(Kiosk.WaitFor(() => !Device.HomeInFront));
			Assert.Same(kiosk, Device.Top);

			Build.VERSION.SdkInt = BuildVersionCodes.Kitkat;
			Device.PressHome();
			Assert.True(Kiosk.WaitFor(() => !Device.HomeInFront));
			Assert.Same(kiosk, Device.Top);

			// Back ends the kiosk and leaves the app with no task; the kiosk's tasks still run.
			Build.VERSION.SdkInt = BuildVersionCodes.P;
			Device.PressBack();
			kiosk.CheckFreezeTask.Run();
			kiosk.CheckMidnightTask.Run();
			Assert.True(Kiosk.WaitFor(() => Device.Top is KioskActivity));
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

			PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Kiosk;
			kiosk.StopService(new Intent(kiosk, typeof(PositionCheckerService)));
			Assert.False(PositionCheckerService.IsRunning);
			Assert.False(Kiosk.WaitFor(() => !Device.HomeInFront, 5));
		}
	}
}
