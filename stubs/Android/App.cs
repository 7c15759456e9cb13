// Stand-in for Android's app model (Android.App, Android.Content, Android.Content.PM, Android.Preferences):
// contexts, intents, activities, services, receivers, dialogs, the package manager and the default
// shared preferences, kept in a file in the device's data folder. The host is Device.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string WifiService = "wifi";
		public const string ConnectivityService = "connectivity";
		public const string PowerService = "power";
		public const string ActivityService = "activity";

		public Context ApplicationContext => Device.Application ?? this;
		public string PackageName => Device.Package;
		public PackageManager PackageManager { get; } = new PackageManager();

		public object GetSystemService(string name)
		{
			switch (name)
			{
				case WifiService: return new Android.Net.Wifi.WifiManager();
				case ConnectivityService: return new Android.Net.ConnectivityManager();
				case PowerService: return new PowerManager();
				case ActivityService: return new Android.App.ActivityManager();
				default: return null;
			}
		}

		public virtual void StartActivity(Intent intent) => Device.StartActivity(intent);
		public ComponentName StartService(Intent service) => Device.StartService(this, service);
		public bool StopService(Intent service) => Device.StopService(service);

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			Device.RegisterReceiver(receiver, filter, this);
			// Always returns null here, whereas Android returns the latest sticky broadcast that
			// matches the filter, if there is one.
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(receiver);
	}

	public class ContextWrapper : Context
	{
	}

	public class Intent : Java.Lang.Object
	{
		public const string CategoryPreference = "android.intent.category.PREFERENCE";

		public Intent(Context context, Type type)
		{
			ComponentType = type;
		}

		public Intent(string action)
		{
			Action = action;
		}

		public string Action { get; }
		public Type ComponentType { get; }

		/// <summary>
		/// The flags are dropped and the same intent comes back; Android stores them on the intent.
		/// </summary>
		public Intent SetFlags(ActivityFlags flags) => this;
	}

	[Flags]
	public enum ActivityFlags
	{
		NewTask = 0x10000000
	}

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter(string action)
		{
			Action = action;
		}

		public string Action { get; }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class ComponentName : Java.Lang.Object
	{
		readonly string _package, _class;

		public ComponentName(string package, string className)
		{
			_package = package;
			_class = className;
		}

		public override string ToString() => "ComponentInfo{" + _package + "/" + _class + "}";
	}

	public enum DialogButtonType
	{
		Positive = -1
	}

	public class DialogClickEventArgs : EventArgs
	{
	}

	public interface ISharedPreferencesOnSharedPreferenceChangeListener
	{
		void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
	}

	public interface ISharedPreferences
	{
		bool Contains(string key);
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		ISharedPreferencesEditor Edit();
		void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
		void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		bool Commit();
	}

	/// <summary>
	/// A preferences file as Android keeps it: shared_prefs/NAME.xml in the data folder, one element a value.
	/// </summary>
	public class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
	{
		static readonly List<(string File, ISharedPreferencesOnSharedPreferenceChangeListener Listener)> Listeners = new List<(string, ISharedPreferencesOnSharedPreferenceChangeListener)>();
		readonly string _file;
		readonly Dictionary<string, object> _edits = new Dictionary<string, object>();

		public SharedPreferences(string name)
		{
			_file = Path.Combine(Device.DataDir, "shared_prefs", name + ".xml");
		}

		Dictionary<string, object> Read()
		{
			lock (Listeners)
			{
				if (!File.Exists(_file))
				{
					return new Dictionary<string, object>();
				}
				return XDocument.Load(_file).Root.Elements().ToDictionary(e => (string)e.Attribute("name"),
					e => e.Name == "boolean" ? bool.Parse((string)e.Attribute("value")) : (object)e.Value);
			}
		}

		public bool Contains(string key) => Read().ContainsKey(key);
		public string GetString(string key, string defValue) => Read().TryGetValue(key, out var v) ? (string)v : defValue;
		public bool GetBoolean(string key, bool defValue) => Read().TryGetValue(key, out var v) ? (bool)v : defValue;
		public ISharedPreferencesEditor Edit() => new SharedPreferences(Path.GetFileNameWithoutExtension(_file));

		public ISharedPreferencesEditor PutString(string key, string value)
		{
			_edits[key] = value;
			return this;
		}

		public ISharedPreferencesEditor PutBoolean(string key, bool value)
		{
			_edits[key] = value;
			return this;
		}

		/// <summary>
		/// Each key that was put fires the listeners, even when its value is unchanged; Android
		/// skips keys whose value did not change.
		/// </summary>
		public bool Commit()
		{
			List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners;
			lock (Listeners)
			{
				var values = Read();
				foreach (var edit in _edits)
				{
					values[edit.Key] = edit.Value;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(_file));
				new XElement("map", values.Select(v => v.Value is bool b
					? new XElement("boolean", new XAttribute("name", v.Key), new XAttribute("value", b ? "true" : "false"))
					: new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(_file);
				listeners = Listeners.Where(l => l.File == _file).Select(l => l.Listener).ToList();
			}
			foreach (var key in _edits.Keys)
			{
				listeners.ForEach(l => l.OnSharedPreferenceChanged(this, key));
			}
			_edits.Clear();
			return true;
		}

		public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
		{
			lock (Listeners)
			{
				Listeners.Add((_file, listener));
			}
		}

		public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
		{
			lock (Listeners)
			{
				// Drops the listener for every preferences file, while Android unregisters it only
				// from the file it is called on.
				Listeners.RemoveAll(l => l.Listener == listener);
			}
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => new SharedPreferences(Device.Package + "_preferences");
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		KeyboardHidden = 0x20,
		ScreenSize = 0x400
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}

	public class ApplicationInfo : Java.Lang.Object
	{
		public string SourceDir { get; set; }
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
		public long LongVersionCode { get; set; }
		public ApplicationInfo ApplicationInfo { get; set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		/// <summary>
		/// Both arguments are ignored and the installed app's details always come back; Android
		/// throws NameNotFoundException for a package that is not installed.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
		{
			VersionName = Device.VersionName,
			VersionCode = (int)Device.VersionCode,
			LongVersionCode = Device.VersionCode,
			ApplicationInfo = new ApplicationInfo { SourceDir = Device.SourceDir }
		};
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
		public bool MainLauncher { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions)
		{
			Actions = actions;
		}

		public string[] Actions { get; }
		public string[] Categories { get; set; }
	}

	public class Application : ContextWrapper
	{
	}

	public class Activity : ContextThemeWrapper
	{
		View _content;
		bool _resumed;

		public Window Window { get; } = new Window();

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnResume()
		{
		}

		protected virtual void OnPause()
		{
		}

		protected virtual void OnDestroy()
		{
		}

		internal virtual void Create() => OnCreate(null);

		internal virtual void Resume()
		{
			if (!_resumed && !Device.HomeInFront)
			{
				_resumed = true;
				OnResume();
			}
		}

		internal virtual void Pause()
		{
			if (_resumed)
			{
				_resumed = false;
				OnPause();
			}
		}

		internal void Destroy() => OnDestroy();

		public virtual void OnBackPressed() => Finish();
		public void Finish() => Device.Finish(this);
		/// <summary>
		/// Nothing changes in the window here; Android applies the feature.
		/// </summary>
		public bool RequestWindowFeature(WindowFeatures featureId) => true;

		public void SetContentView(int layoutResID)
		{
			_content = LayoutInflater.Inflate(this, layoutResID);
			Window.DecorView.AddView(_content);
		}

		public View FindViewById(int id) => _content?.FindViewById(id);
		public void RunOnUiThread(Action action) => Device.RunOnMainThread(action);

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}

	public enum StartCommandResult
	{
		Sticky = 1
	}

	[Flags]
	public enum StartCommandFlags
	{
		None = 0
	}

	public abstract class Service : ContextWrapper
	{
		public Application Application => Device.Application;

		public abstract IBinder OnBind(Intent intent);

		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

		public virtual void OnDestroy()
		{
		}
	}

	public enum Importance
	{
		Foreground = 100,
		Background = 400
	}

	public class ActivityManager : Java.Lang.Object
	{
		public class RunningTaskInfo : Java.Lang.Object
		{
			public ComponentName TopActivity { get; set; }
		}

		public class AppTask : Java.Lang.Object
		{
			public RunningTaskInfo TaskInfo { get; set; }
		}

		/// <summary>The app's own task, or none when the app has no activity.</summary>
		public IList<AppTask> AppTasks => Device.HasActivities
			? new List<AppTask> { new AppTask { TaskInfo = new RunningTaskInfo { TopActivity = Device.TopComponent(true) } } }
			: new List<AppTask>();

		/// <summary>The device's front task first.</summary>
		public IList<RunningTaskInfo> GetRunningTasks(int maxNum) => new List<RunningTaskInfo> { new RunningTaskInfo { TopActivity = Device.TopComponent(false) } };

		public class RunningAppProcessInfo : Java.Lang.Object
		{
			public Importance Importance { get; set; }
		}

		/// <summary>The app's process is in the foreground while one of its activities is in front.</summary>
		public static void GetMyMemoryState(RunningAppProcessInfo outState)
			=> outState.Importance = Device.HasActivities && !Device.HomeInFront ? Importance.Foreground : Importance.Background;
	}

	public class AlertDialog : Java.Lang.Object
	{
		EventHandler<DialogClickEventArgs> _positive;
		string _positiveText;
		Button _positiveButton;

		public string Title { get; private set; }
		public View View { get; private set; }

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog _dialog = new AlertDialog();

			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				_dialog.Title = title;
				return this;
			}

			public Builder SetView(View view)
			{
				_dialog.View = view;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog._positiveText = text;
				_dialog._positive = handler;
				return this;
			}

			public AlertDialog Create() => _dialog;
		}

		/// <summary>
		/// Nothing is drawn: the dialog is only added to Device.Dialogs and logged, where Android
		/// shows it in a window.
		/// </summary>
		public void Show()
		{
			// The button exists once the dialog is shown; its own click calls the listener and dismisses.
			_positiveButton = new Button(null) { Text = _positiveText };
			_positiveButton.DefaultClick = () =>
			{
				_positive?.Invoke(this, new DialogClickEventArgs());
				Dismiss();
			};
			lock (Device.Dialogs)
			{
				Device.Dialogs.Add(this);
			}
			Device.WriteLog("I", "Dialog", $"{Title}: {(View as TextView)?.Text}");
		}

		/// <summary>
		/// Only the positive button exists here; Android also returns the negative and neutral
		/// buttons once they are set.
		/// </summary>
		public Button GetButton(int whichButton) => whichButton == (int)DialogButtonType.Positive ? _positiveButton : null;

		public void Dismiss()
		{
			lock (Device.Dialogs)
			{
				Device.Dialogs.Remove(this);
			}
		}
	}
}
