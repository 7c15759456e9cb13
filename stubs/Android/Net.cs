// Stand-in for the device's Wi-Fi radio and mobile data, and for Android.Net and Android.Net.Wifi over them:
// each change of the connection sends the connectivity broadcast and the network callbacks.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net;

namespace Android
{
	public static partial class Device
	{
		static bool _wifiEnabled, _accessPointInRange, _wifiConnected;
		internal static readonly List<ConnectivityManager.NetworkCallback> NetworkCallbacks = new List<ConnectivityManager.NetworkCallback>();
		internal static readonly Network WifiNetwork = new Network(), MobileNetwork = new Network();

		/// <summary>The radio's switch, as the quick settings set it.</summary>
		public static bool WifiEnabled
		{
			get => _wifiEnabled;
			set
			{
				_wifiEnabled = value;
				SetWifiConnected(value && _accessPointInRange);
			}
		}

		/// <summary>The known access point is in range; the radio connects to it while switched on.</summary>
		public static bool AccessPointInRange
		{
			get => _accessPointInRange;
			set
			{
				_accessPointInRange = value;
				SetWifiConnected(value && _wifiEnabled);
			}
		}

		public static bool WifiConnected => _wifiConnected;
		/// <summary>The transport of the Wi-Fi network: Wifi, or WifiAware for a peer-to-peer link.</summary>
		public static TransportType WifiTransport { get; set; }
		public static bool MobileDataConnected { get; set; }

		static void ResetRadio()
		{
			lock (NetworkCallbacks)
			{
				NetworkCallbacks.Clear();
			}
			_wifiEnabled = _accessPointInRange = _wifiConnected = true;
			WifiTransport = TransportType.Wifi;
			MobileDataConnected = false;
		}

		internal static void SetWifiConnected(bool connected)
		{
			if (connected == _wifiConnected)
			{
				return;
			}
			_wifiConnected = connected;
			WriteLog("I", "WifiManager", connected ? "Wi-Fi connected" : "Wi-Fi disconnected");
			List<ConnectivityManager.NetworkCallback> callbacks;
			lock (NetworkCallbacks)
			{
				callbacks = NetworkCallbacks.ToList();
			}
			foreach (var callback in callbacks)
			{
				if (connected)
				{
					callback.OnAvailable(WifiNetwork);
				}
				else
				{
					callback.OnLost(WifiNetwork);
				}
			}
			SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
		}
	}
}

namespace Android.Net
{
	/// <summary>An address as Android parses it; Host is null and Port -1 where the address has none.</summary>
	public class Uri : Java.Lang.Object
	{
		readonly string _text;
		readonly System.Uri _uri;

		Uri(string text)
		{
			_text = text;
			System.Uri.TryCreate(text, System.UriKind.Absolute, out _uri);
		}

		public static Uri Parse(string uriString) => new Uri(uriString);

		public string Host => string.IsNullOrEmpty(_uri?.Host) ? null : _uri.Host;
		public int Port => _uri == null || _uri.IsDefaultPort ? -1 : _uri.Port;

		public override string ToString() => _text;
	}

	public enum TransportType
	{
		Cellular = 0,
		Wifi = 1,
		WifiAware = 5
	}

	public class Network : Java.Lang.Object
	{
	}

	public class NetworkCapabilities : Java.Lang.Object
	{
		readonly TransportType _transport;

		internal NetworkCapabilities(TransportType transport)
		{
			_transport = transport;
		}

		public bool HasTransport(TransportType transportType) => transportType == _transport;
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public NetworkInfo(string typeName, bool connected)
		{
			TypeName = typeName;
			IsConnected = connected;
		}

		public string TypeName { get; }
		public bool IsConnected { get; }
	}

	public class NetworkRequest : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			/// <summary>
			/// The transport is ignored, so every registered callback hears of the Wi-Fi network
			/// whatever the request asked for. On Android the request limits which networks a
			/// callback is told about.
			/// </summary>
			public Builder AddTransportType(TransportType transportType) => this;
			public NetworkRequest Build() => new NetworkRequest();
		}
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

		public abstract class NetworkCallback : Java.Lang.Object
		{
			public virtual void OnAvailable(Network network)
			{
			}

			public virtual void OnLost(Network network)
			{
			}
		}

		public Network ActiveNetwork => Device.WifiConnected ? Device.WifiNetwork : Device.MobileDataConnected ? Device.MobileNetwork : null;

		/// <summary>
		/// A null or unknown network gets cellular capabilities here, where Android returns null.
		/// </summary>
		public NetworkCapabilities GetNetworkCapabilities(Network network)
			=> new NetworkCapabilities(network == Device.WifiNetwork ? Device.WifiTransport : TransportType.Cellular);

		public NetworkInfo GetNetworkInfo(Network network) => network == Device.WifiNetwork
			? new NetworkInfo("WIFI", Device.WifiConnected)
			: new NetworkInfo("MOBILE", Device.MobileDataConnected);

		/// <summary>Mobile data first, then Wi-Fi, as older devices list them.</summary>
		public NetworkInfo[] GetAllNetworkInfo() => new[] { GetNetworkInfo(Device.MobileNetwork), GetNetworkInfo(Device.WifiNetwork) };

		public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
		{
			lock (Device.NetworkCallbacks)
			{
				// The callback hears only later changes here. Android calls OnAvailable at once
				// for a network that already matches.
				Device.NetworkCallbacks.Add(networkCallback);
			}
		}

		public void UnregisterNetworkCallback(NetworkCallback networkCallback)
		{
			lock (Device.NetworkCallbacks)
			{
				Device.NetworkCallbacks.Remove(networkCallback);
			}
		}
	}
}

namespace Android.Net.Wifi
{
	public class WifiManager : Java.Lang.Object
	{
		public bool IsWifiEnabled => Device.WifiEnabled;

		public bool SetWifiEnabled(bool enabled)
		{
			Device.WifiEnabled = enabled;
			return true;
		}

		public bool Disconnect()
		{
			Device.SetWifiConnected(false);
			return true;
		}

		public bool Reconnect()
		{
			Device.SetWifiConnected(Device.WifiEnabled && Device.AccessPointInRange);
			return true;
		}
	}
}
