// Stand-in for the Android device and its system (the host): installs the app from its output folder,
// keeps its one task of activities, its services and receivers, the main loop, the clock, the screen,
// the Home and Back keys, and what toasts, dialogs and the log show. The radio and the camera are in
// Net.cs and ZXing.cs.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android
{
	public static partial class Device
	{
		internal static readonly XNamespace AndroidXml = "http://schemas.android.com/apk/res/android";
		internal static readonly object Lock = new object();
		static readonly List<Activity> Task = new List<Activity>();
		static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
		static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
		static readonly List<(long Due, Action Run, object Token)> Queue = new List<(long, Action, object)>();
		static readonly Stopwatch Uptime = Stopwatch.StartNew();
		static int _mainThread;

		public static Assembly App { get; private set; }
		public static string AppDir { get; private set; }
		public static string DataDir { get; private set; }
		public static string Package { get; private set; }
		internal static string VersionName, SourceDir;
		internal static long VersionCode;
		internal static Dictionary<int, string> ResourceNames;
		public static Application Application { get; private set; }

		/// <summary>The app has ended (Process.KillProcess): the main loop stops.</summary>
		public static bool Killed { get; private set; }
		public static bool HomeInFront { get; private set; }
		static bool _screenOn = true;
		/// <summary>The screen; switching it off pauses the activity in front, switching it on resumes it.</summary>
		public static bool ScreenOn
		{
			get => _screenOn;
			set
			{
				_screenOn = value;
				RunOnMainThread(() => { if (value) Top?.Resume(); else Top?.Pause(); });
			}
		}
		/// <summary>Moves the device clock, like the date setting; Calendar reads it.</summary>
		public static TimeSpan ClockOffset { get; set; }
		public static DateTimeOffset Now => DateTimeOffset.Now + ClockOffset;
		public static readonly List<string> Log = new List<string>();
		public static readonly List<string> Toasts = new List<string>();
		public static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();

		/// <summary>Switches the device on with the app installed; the data folder keeps what the app stores.</summary>
		public static void Boot(Assembly app, string dataDir)
		{
			PowerOff();
			App = app;
			AppDir = Path.GetDirectoryName(app.Location);
			DataDir = dataDir;
			Directory.CreateDirectory(dataDir);
			var manifest = XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml")).Root;
			Package = (string)manifest.Attribute("package");
			VersionName = (string)manifest.Attribute(AndroidXml + "versionName");
			VersionCode = (long)manifest.Attribute(AndroidXml + "versionCode");
			// The installed package: the app's compiled code as its classes.dex.
			SourceDir = Path.Combine(dataDir, "app", Package + ".apk");
			Directory.CreateDirectory(Path.GetDirectoryName(SourceDir));
			File.Delete(SourceDir);
			using (var apk = ZipFile.Open(SourceDir, ZipArchiveMode.Create))
			{
				apk.CreateEntryFromFile(app.Location, "classes.dex");
			}
			var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
			ResourceNames = app.GetType(designer.FullName).GetNestedTypes()
				.SelectMany(kind => kind.GetFields().Select(f => (Id: (int)f.GetValue(null), Name: kind.Name + "/" + f.Name)))
				.ToDictionary(r => r.Id, r => r.Name);
			_mainThread = Environment.CurrentManagedThreadId;
			Killed = HomeInFront = false;
			ScreenOn = true;
			ClockOffset = TimeSpan.Zero;
			Build.VERSION.SdkInt = BuildVersionCodes.P;
			ResetRadio();
			Log.Clear();
			Toasts.Clear();
			Dialogs.Clear();
			Application = new Application();
		}

		/// <summary>Starts the activity marked MainLauncher, as a tap on the app's icon does.</summary>
		public static Activity Launch()
		{
			var main = App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			StartActivity(new Intent(Application, main));
			return Top;
		}

		/// <summary>Runs the main loop until the app ends or the time is up.</summary>
		public static void Run(TimeSpan? limit = null)
		{
			var end = Uptime.Elapsed + (limit ?? TimeSpan.MaxValue - Uptime.Elapsed);
			while (!Killed && Uptime.Elapsed < end)
			{
				if (RunDue() == 0)
				{
					System.Threading.Thread.Sleep(20);
				}
			}
		}

		/// <summary>Runs what the main loop has due now; returns how many ran.</summary>
		public static int RunDue()
		{
			var ran = 0;
			while (!Killed)
			{
				Action next;
				lock (Lock)
				{
					var i = Queue.FindIndex(q => q.Due <= Uptime.ElapsedMilliseconds);
					if (i < 0)
					{
						return ran;
					}
					next = Queue[i].Run;
					Queue.RemoveAt(i);
				}
				next();
				ran++;
			}
			return ran;
		}

		/// <summary>Stops the services and the app, as switching the device off does.</summary>
		public static void PowerOff()
		{
			foreach (var service in Services.Values.ToList())
			{
				service.OnDestroy();
			}
			Kill();
			// The app's threads end with the device; those that its services stopped are let finish.
			lock (Java.Lang.Thread.Started)
			{
				Java.Lang.Thread.Started.ForEach(t => t.Join(1000));
				Java.Lang.Thread.Started.Clear();
			}
		}

		internal static void Kill()
		{
			Killed = true;
			lock (Lock)
			{
				Services.Clear();
				Task.Clear();
				Receivers.Clear();
				Queue.Clear();
			}
		}

		internal static bool IsMainThread => Environment.CurrentManagedThreadId == _mainThread;

		internal static void Post(Action run, long delayMillis, object token = null)
		{
			lock (Lock)
			{
				Queue.Add((Uptime.ElapsedMilliseconds + delayMillis, run, token ?? run));
			}
		}

		internal static void RemoveCallbacks(object token)
		{
			lock (Lock)
			{
				Queue.RemoveAll(q => q.Token == token);
			}
		}

		internal static void RunOnMainThread(Action run)
		{
			if (IsMainThread)
			{
				run();
			}
			else
			{
				Post(run, 0);
			}
		}

		internal static void WriteLog(string level, string tag, string message)
		{
			var line = $"{Now:HH:mm:ss.fff} {level}/{tag}: {message}";
			lock (Log)
			{
				Log.Add(line);
			}
			Console.WriteLine(line);
		}

		public static Activity Top
		{
			get { lock (Lock) { return Task.LastOrDefault(); } }
		}

		/// <summary>The component of the app's top activity, or of the home screen when it is in front.</summary>
		internal static ComponentName TopComponent(bool appTask)
		{
			var top = Top;
			if (top == null || (HomeInFront && !appTask))
			{
				return new ComponentName("com.android.launcher3", "com.android.launcher3.Launcher");
			}
			var type = top.GetType();
			var name = type.GetCustomAttribute<ActivityAttribute>()?.Name
				?? "crc64" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(type.Namespace ?? ""))).Substring(0, 16).ToLowerInvariant() + "." + type.Name;
			return new ComponentName(Package, name);
		}

		internal static bool HasActivities
		{
			get { lock (Lock) { return Task.Count > 0; } }
		}

		internal static void StartActivity(Intent intent)
		{
			if (!IsMainThread)
			{
				Post(() => StartActivity(intent), 0);
				return;
			}
			var type = intent.ComponentType ?? App.GetTypes().First(t =>
				t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
			var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? Content.PM.LaunchMode.Multiple;
			var top = Top;
			Activity existing;
			lock (Lock)
			{
				existing = Task.LastOrDefault(a => a.GetType() == type);
			}
			HomeInFront = false;
			if (existing != null && (mode == Content.PM.LaunchMode.SingleTask || (mode == Content.PM.LaunchMode.SingleTop && existing == top)))
			{
				while (Top != existing)
				{
					Destroy(Top);
				}
				existing.Resume();
				return;
			}
			top?.Pause();
			var activity = (Activity)Activator.CreateInstance(type);
			lock (Lock)
			{
				Task.Add(activity);
			}
			activity.Create();
			activity.Resume();
		}

		internal static void Finish(Activity activity)
		{
			if (!IsMainThread)
			{
				Post(() => Finish(activity), 0);
				return;
			}
			var wasTop = activity == Top;
			Destroy(activity);
			if (wasTop && !HomeInFront)
			{
				Top?.Resume();
			}
		}

		static void Destroy(Activity activity)
		{
			lock (Lock)
			{
				if (!Task.Remove(activity))
				{
					return;
				}
			}
			activity.Pause();
			activity.Destroy();
		}

		/// <summary>The Home key: the home screen comes in front of the app.</summary>
		public static void PressHome()
		{
			HomeInFront = true;
			Top?.Pause();
		}

		/// <summary>The Back key, handed to the activity in front.</summary>
		public static void PressBack()
		{
			Top?.OnBackPressed();
		}

		internal static ComponentName StartService(Context context, Intent intent)
		{
			Service service;
			lock (Lock)
			{
				if (!Services.TryGetValue(intent.ComponentType, out service))
				{
					service = (Service)Activator.CreateInstance(intent.ComponentType);
					Services[intent.ComponentType] = service;
				}
			}
			service.OnStartCommand(intent, StartCommandFlags.None, 1);
			return new ComponentName(Package, intent.ComponentType.Name);
		}

		internal static bool StopService(Intent intent)
		{
			Service service;
			lock (Lock)
			{
				if (!Services.Remove(intent.ComponentType, out service))
				{
					return false;
				}
			}
			service.OnDestroy();
			return true;
		}

		internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, Context context)
		{
			lock (Lock)
			{
				Receivers.Add((receiver, filter, context));
			}
		}

		internal static void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (Lock)
			{
				if (Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
				{
					throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
				}
			}
		}

		internal static void SendBroadcast(Intent intent)
		{
			List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers;
			lock (Lock)
			{
				receivers = Receivers.Where(r => r.Filter.Action == intent.Action).ToList();
			}
			foreach (var r in receivers)
			{
				RunOnMainThread(() => r.Receiver.OnReceive(r.Context, intent));
			}
		}

		/// <summary>The file of a resource id of the app, e.g. Resources/layout/reminder.xml.</summary>
		internal static string ResourceFile(int id)
		{
			var name = ResourceNames[id].Split('/');
			var folder = name[0] == "Animation" ? "anim" : name[0].ToLowerInvariant();
			return Directory.GetFiles(Path.Combine(AppDir, "Resources", folder))
				.First(f => string.Equals(Path.GetFileNameWithoutExtension(f), name[1], StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Resolves @string/name and @+id/name of the app's resources.</summary>
		internal static string ResourceValue(string value)
		{
			if (value == null || !value.StartsWith("@string/"))
			{
				return value;
			}
			var strings = XDocument.Load(Path.Combine(AppDir, "Resources", "values", "strings.xml")).Root;
			return strings.Elements("string").First(s => (string)s.Attribute("name") == value.Substring(8)).Value.Replace("\\'", "'");
		}

		internal static int IdOf(string reference)
		{
			var name = "Id/" + reference.Substring(reference.IndexOf('/') + 1);
			return ResourceNames.First(r => r.Value == name).Key;
		}
	}
}
