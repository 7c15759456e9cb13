// Stand-in for Android.OS, Android.Util, Android.Runtime and Android.Media: the API level, the main loop's
// Handler, the screen's PowerManager, the process, StrictMode, the log and the sound pool.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.OS
{
	public enum BuildVersionCodes
	{
		Kitkat = 19,
		Lollipop = 21,
		M = 23,
		N = 24,
		P = 28
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>The device's API level; a test may set it.</summary>
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.P;
		}
	}

	public class Bundle : Java.Lang.Object
	{
	}

	public interface IBinder
	{
	}

	/// <summary>Posts to the device's main loop.</summary>
	public class Handler : Java.Lang.Object
	{
		public bool Post(Java.Lang.IRunnable r)
		{
			Device.Post(r.Run, 0, r);
			return true;
		}

		public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis)
		{
			Device.Post(r.Run, delayMillis, r);
			return true;
		}

		public void RemoveCallbacks(Java.Lang.IRunnable r) => Device.RemoveCallbacks(r);
	}

	[Flags]
	public enum WakeLockFlags
	{
		Full = 0x1a,
		AcquireCausesWakeup = 0x10000000,
		OnAfterRelease = 0x20000000
	}

	public class PowerManager : Java.Lang.Object
	{
		public bool IsInteractive => Device.ScreenOn;
		public bool IsScreenOn => Device.ScreenOn;

		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(levelAndFlags);

		public class WakeLock : Java.Lang.Object
		{
			readonly WakeLockFlags _flags;

			internal WakeLock(WakeLockFlags flags)
			{
				_flags = flags;
			}

			public void Acquire()
			{
				if (_flags.HasFlag(WakeLockFlags.AcquireCausesWakeup))
				{
					Device.ScreenOn = true;
				}
			}

			public void Release()
			{
			}
		}
	}

	public static class Process
	{
		public static int MyPid() => Environment.ProcessId;

		/// <summary>Ends the app and the main loop; the process that hosts the device goes on.</summary>
		public static void KillProcess(int pid)
		{
			Device.WriteLog("I", "ActivityManager", "Process " + Device.Package + " has died");
			Device.Kill();
		}
	}

	public static class StrictMode
	{
		[ThreadStatic]
		static ThreadPolicy _policy;

		public static ThreadPolicy GetThreadPolicy() => _policy ?? new ThreadPolicy();
		public static void SetThreadPolicy(ThreadPolicy policy) => _policy = policy;

		public class ThreadPolicy : Java.Lang.Object
		{
			public class Builder : Java.Lang.Object
			{
				public Builder PermitAll() => this;
				public ThreadPolicy Build() => new ThreadPolicy();
			}
		}
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; }
		public bool IsApplication { get; set; }
	}
}

namespace Android.Util
{
	/// <summary>The device's log, printed as logcat prints it and kept for a reader.</summary>
	public static class Log
	{
		public static int Debug(string tag, string msg) => Write("D", tag, msg);
		public static int Info(string tag, string msg) => Write("I", tag, msg);
		public static int Info(string tag, string format, params object[] args) => Write("I", tag, string.Format(format, args));
		public static int Error(string tag, string msg) => Write("E", tag, msg);

		static int Write(string level, string tag, string msg)
		{
			Device.WriteLog(level, tag, msg);
			return 0;
		}
	}

	public static class Patterns
	{
		/// <summary>A web address: optional http, https or rtsp scheme, a named host with a top-level domain or an IPv4
		/// address, an optional port, then the path and query.</summary>
		public static readonly Java.Util.Regex.Pattern WebUrl = new Java.Util.Regex.Pattern(
			@"(?:(?:https?|rtsp)://(?:[^@/\s]+@)?)?(?:(?:\d{1,3}\.){3}\d{1,3}|(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,63})(?::\d{1,5})?(?:[/?#]\S*)?");
	}
}

namespace Android.Media
{
	public enum Stream
	{
		Music = 3
	}

	/// <summary>Keeps the sounds it loaded and records which of them played.</summary>
	public class SoundPool : Java.Lang.Object
	{
		readonly List<int> _loaded = new List<int>();

		public SoundPool(int maxStreams, Stream streamType, int srcQuality)
		{
		}

		public List<int> Played { get; } = new List<int>();

		/// <summary>Sound ids follow the load order, from 1.</summary>
		public int Load(Context context, int resId, int priority)
		{
			System.IO.File.ReadAllBytes(Device.ResourceFile(resId));
			_loaded.Add(resId);
			return _loaded.Count;
		}

		public int Play(int soundID, float leftVolume, float rightVolume, int priority, int loop, float rate)
		{
			if (soundID < 1 || soundID > _loaded.Count)
			{
				return 0;
			}
			lock (Played)
			{
				Played.Add(soundID);
			}
			Device.WriteLog("I", "SoundPool", "playing sound " + soundID + ": " + Device.ResourceNames[_loaded[soundID - 1]]);
			return Played.Count;
		}

		public void Release() => _loaded.Clear();
	}
}
