using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Java.Lang;
using Uri = Android.Net.Uri;

namespace KioskAndroid
{
	[Service]
	public class PositionCheckerService : Service
	{
		const string Tag = "PositionCheckerService";
		Thread _thread;

		public enum Activity
		{
			Setting,
			Kiosk
		}

		public static bool IsRunning { get; private set; }
		/// <summary>
		/// Set to Kiosk on every start. The loop brings the kiosk back only while this stays Kiosk,
		/// so setting it to Setting pauses relaunching.
		/// </summary>
		public static Activity LatestActivity { get; set; }

		public override IBinder OnBind(Intent intent)
		{
			// This is a started service, not a bound service, so we just return null
			return null;
		}

		/// <summary>
		/// Sticky lets Android recreate the service after killing it, which restarts the watchdog
		/// loop.
		/// </summary>
		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			LatestActivity = Activity.Kiosk;
			base.OnStartCommand(intent, flags, startId);
			IsRunning = true;
			_thread = new Thread(new PositionCheckerLoop(ApplicationContext, Application));
			_thread.Start();
			return StartCommandResult.Sticky;
		}

		public override void OnDestroy()
		{
			// Clearing the flag first makes the loop stop after its current pass. The interrupt
			// cuts the 4-second sleep short.
			IsRunning = false;
			try
			{
				_thread.Interrupt();
			}
			catch (Exception e)
			{
				Log.Error(Tag, e.Message ?? "");
			}

			base.OnDestroy();
		}

		class PositionCheckerLoop : Java.Lang.Object, IRunnable
		{
			public PositionCheckerLoop(Context context, Application application)
			{
				ApplicationContext = context;
				CurrentApplication = application;
			}

			private Context ApplicationContext { get; }
			private Application CurrentApplication { get; }
			public void Run()
			{
				while (IsRunning)
				{
					try
					{
						var powerManager = (PowerManager)ApplicationContext.GetSystemService(PowerService);
						// API 20 and later report screen state through IsInteractive. Older
						// versions use IsScreenOn.
						if (Build.VERSION.SdkInt > BuildVersionCodes.Kitkat)
						{
							if (!powerManager.IsInteractive)
							{ // if screen is not already on, turn it on (get wake_lock)
								// The lock is acquired and released at once. AcquireCausesWakeup
								// turns the screen on, and OnAfterRelease keeps it lit for the
								// normal timeout after release.
								var wl = powerManager.NewWakeLock(WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease, Tag);
								wl.Acquire();
								wl.Release();
							}
						}
						else if (!powerManager.IsScreenOn)
						{ // if screen is not already on, turn it on (get wake_lock)								
							var wl = powerManager.NewWakeLock(WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease, Tag);
							wl.Acquire();
							wl.Release();
						}						
						var kioskPreferences = new KioskPreferences(ApplicationContext);
						// The kiosk is relaunched only when none of the app's own screens is on
						// top, kiosk mode is on, and the kiosk was the last activity.
						if (!IsActivityShown() && kioskPreferences.IsKioskModeEnabled() && LatestActivity == Activity.Kiosk)
						{
							Log.Debug(Tag, "PositionCheckerService try to start activity");
							var i = new Intent(ApplicationContext, typeof(KioskActivity));
							// NewTask is required when an activity is started from a non-activity
							// context.
							i.SetFlags(ActivityFlags.NewTask);
							CurrentApplication.StartActivity(i);
						}
					}
					catch (Exception e)
					{
						Log.Error(Tag, e.Message);
					}
					catch (System.Exception e)
					{
						Log.Error(Tag, e.Message);
					}


					try
					{
						// The loop polls every 4 seconds. An interrupt is logged, and the loop
						// then rechecks IsRunning.
						Thread.Sleep(4000);
					}
					catch (InterruptedException e)
					{
						Log.Error(Tag, "Interupted exception thrown in run method of positionchecker class. " + e.Message);
					}
				}
			}
			private bool IsActivityShown()
			{
				var mngr = (ActivityManager)ApplicationContext.GetSystemService(ActivityService);

				if (mngr == null) { return false; }
				bool result;
				// API 21 and later read the app's own tasks, whose top stays the same while another
				// app is in front, so the app's process must be in the foreground as well. Older
				// versions take the single top running task. The kiosk and settings screens are
				// matched by full component name, and the QR screen by its suffix.
				if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
				{
					var returnList = mngr.AppTasks;
					var processInfo = new ActivityManager.RunningAppProcessInfo();
					ActivityManager.GetMyMemoryState(processInfo);
					result = returnList.Count > 0 && processInfo.Importance == Importance.Foreground && (returnList[0].TaskInfo.TopActivity.ToString().Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.KioskActivity}", System.StringComparison.OrdinalIgnoreCase)
						   || returnList[0].TaskInfo.TopActivity.ToString().Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.SettingsActivity}", System.StringComparison.OrdinalIgnoreCase)
						   || returnList[0].TaskInfo.TopActivity.ToString().EndsWith(".QrFragmentActivity}", System.StringComparison.OrdinalIgnoreCase));
				}
				else
				{
					IList<ActivityManager.RunningTaskInfo> returnList = mngr.GetRunningTasks(1);
					result = returnList[0].TopActivity.ToString().Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.KioskActivity}", System.StringComparison.OrdinalIgnoreCase)
						   || returnList[0].TopActivity.ToString().Equals("ComponentInfo{com.telsavex.kiosk/kioskandroid.SettingsActivity}", System.StringComparison.OrdinalIgnoreCase)
						   || returnList[0].TopActivity.ToString().EndsWith(".QrFragmentActivity}", System.StringComparison.OrdinalIgnoreCase);
				}
				return result;
			}
		}
	}
}
