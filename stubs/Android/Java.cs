// Stand-in for the Java runtime bound to the app (Java.Lang, Java.Util, Java.Util.Zip, Java.Util.Regex,
// Java.Text, Java.Net, Java.Interop), over .NET's own: the calendar reads the device clock.
using System;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public void Dispose()
		{
		}
	}

	public interface IRunnable
	{
		void Run();
	}

	public class Exception : System.Exception
	{
		public Exception(string message = null) : base(message)
		{
		}
	}

	public class IllegalArgumentException : Exception
	{
		public IllegalArgumentException(string message) : base(message)
		{
		}
	}

	public class InterruptedException : Exception
	{
	}

	public class NumberFormatException : Exception
	{
		public NumberFormatException(string message) : base(message)
		{
		}
	}

	public sealed class Long : Object
	{
		readonly long _value;

		Long(long value)
		{
			_value = value;
		}

		public static Long ValueOf(string s)
		{
			if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
			{
				throw new NumberFormatException("For input string: \"" + s + "\"");
			}
			return new Long(value);
		}

		public static explicit operator long(Long value) => value._value;
	}

	public class Thread : Object
	{
		internal static readonly System.Collections.Generic.List<System.Threading.Thread> Started = new System.Collections.Generic.List<System.Threading.Thread>();
		readonly System.Threading.Thread _thread;

		public Thread(IRunnable runnable)
		{
			_thread = new System.Threading.Thread(runnable.Run) { IsBackground = true };
			lock (Started)
			{
				Started.Add(_thread);
			}
		}

		public void Start() => _thread.Start();
		public void Interrupt() => _thread.Interrupt();

		public static void Sleep(long millis)
		{
			try
			{
				System.Threading.Thread.Sleep((int)millis);
			}
			catch (System.Threading.ThreadInterruptedException)
			{
				throw new InterruptedException();
			}
		}
	}

	public class Runtime : Object
	{
		public static Runtime GetRuntime() => new Runtime();
		public long FreeMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false);
	}
}

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}

namespace Java.Util
{
	public enum CalendarField
	{
		DayOfYear = 6
	}

	public class TimeZone : Lang.Object
	{
		public static TimeZone Default => new TimeZone();
	}

	public class Locale : Lang.Object
	{
		public static Locale Default => new Locale();
	}

	public class Date : Lang.Object
	{
		public Date(long date)
		{
			Time = date;
		}

		public long Time { get; }
	}

	/// <summary>A calendar in the device's time zone, set from the device clock.</summary>
	public class Calendar : Lang.Object
	{
		public long TimeInMillis { get; set; }

		/// <summary>
		/// The zone argument is ignored and the time comes from the device clock. Java's calendar
		/// keeps the zone it is given, but this stub's Get always reads the local zone.
		/// </summary>
		public static Calendar GetInstance(TimeZone zone) => new Calendar { TimeInMillis = Android.Device.Now.ToUnixTimeMilliseconds() };

		/// <summary>
		/// The field argument is ignored, so the day of the year comes back for any field. Java's
		/// Calendar.get returns the field that was asked for.
		/// </summary>
		public int Get(CalendarField field) => DateTimeOffset.FromUnixTimeMilliseconds(TimeInMillis).ToLocalTime().DayOfYear;

		public override string ToString() => "java.util.GregorianCalendar[time=" + TimeInMillis + "]";
	}
}

namespace Java.Util.Regex
{
	public class Pattern : Lang.Object
	{
		readonly System.Text.RegularExpressions.Regex _regex;

		internal Pattern(string regex)
		{
			_regex = new System.Text.RegularExpressions.Regex(@"\A(?:" + regex + @")\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		public Matcher Matcher(string input) => new Matcher(_regex.IsMatch(input));
	}

	public class Matcher : Lang.Object
	{
		readonly bool _matches;

		internal Matcher(bool matches)
		{
			_matches = matches;
		}

		public bool Matches() => _matches;
	}
}

namespace Java.Util.Zip
{
	public class ZipEntry : Lang.Object
	{
		public long Time { get; internal set; }
	}

	public class ZipFile : Lang.Object, IDisposable
	{
		readonly ZipArchive _zip;

		public ZipFile(string name)
		{
			_zip = System.IO.Compression.ZipFile.OpenRead(name);
		}

		public ZipEntry GetEntry(string name)
		{
			var entry = _zip.GetEntry(name);
			return entry == null ? null : new ZipEntry { Time = entry.LastWriteTime.ToUnixTimeMilliseconds() };
		}

		void IDisposable.Dispose() => _zip.Dispose();
	}
}

namespace Java.Text
{
	public class DateFormat : Lang.Object
	{
		public const int Medium = 2;

		/// <summary>
		/// The styles and the locale are ignored. Format always writes one fixed US English
		/// pattern, while Java chooses the pattern from the styles and the locale.
		/// </summary>
		public static DateFormat GetDateTimeInstance(int dateStyle, int timeStyle, Util.Locale locale) => new DateFormat();

		public string Format(Util.Date date) => DateTimeOffset.FromUnixTimeMilliseconds(date.Time).ToLocalTime()
			.ToString("MMM d, yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
	}
}

namespace Java.Net
{
	public class URL : Lang.Object
	{
		readonly Uri _uri;

		public URL(string spec)
		{
			_uri = new Uri(spec);
		}

		public URLConnection OpenConnection() => new URLConnection(_uri);
	}

	/// <summary>Opens a real TCP connection to the URL's host and port.</summary>
	public class URLConnection : Lang.Object
	{
		readonly Uri _uri;

		internal URLConnection(Uri uri)
		{
			_uri = uri;
		}

		public int ConnectTimeout { get; set; }

		public void Connect()
		{
			using (var client = new TcpClient())
			{
				if (!client.ConnectAsync(_uri.Host, _uri.Port).Wait(ConnectTimeout > 0 ? ConnectTimeout : -1))
				{
					// A timeout throws .NET's TimeoutException here, where Java throws
					// java.net.SocketTimeoutException.
					throw new System.TimeoutException("connect timed out");
				}
			}
		}
	}

	public static class URLEncoder
	{
		/// <summary>Form encoding: letters, digits and . - * _ stay, a space is +, every other byte is %XX.</summary>
		public static string Encode(string s, string enc)
		{
			var result = new StringBuilder();
			foreach (var b in Encoding.GetEncoding(enc).GetBytes(s))
			{
				var c = (char)b;
				if (char.IsAsciiLetterOrDigit(c) || ".-*_".IndexOf(c) >= 0)
				{
					result.Append(c);
				}
				else
				{
					result.Append(c == ' ' ? "+" : "%" + b.ToString("X2"));
				}
			}
			return result.ToString();
		}
	}
}
