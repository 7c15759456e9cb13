// Stand-in for the device's camera and for ZXing.Net.Mobile (ZXing.Mobile, ZXing.Net.Mobile.Android): a
// running scanner decodes each picture shown to the camera with the real ZXing.Net, honouring its options.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using ZXing.Mobile;

namespace Android
{
	public static partial class Device
	{
		internal static ZXingScannerFragment Scanner;
		public static bool CameraPermissionGranted { get; set; } = true;

		/// <summary>Holds a picture (32-bit BGRA pixels) in front of the camera.</summary>
		public static void ShowToCamera(byte[] bgra, int width, int height) => Scanner?.Frame(bgra, width, height);
	}
}

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats { get; set; }
		public bool UseFrontCameraIfAvailable { get; set; }
		public bool TryHarder { get; set; }
		public bool AutoRotate { get; set; }
	}

	public class ZXingScannerFragment : Fragment
	{
		Action<Result> _callback;
		MobileBarcodeScanningOptions _options;

		/// <summary>Scans the camera's pictures until one holds a code, then calls back once.</summary>
		public void StartScanning(Action<Result> scanResultHandler, MobileBarcodeScanningOptions options)
		{
			_callback = scanResultHandler;
			_options = options;
			Android.Device.Scanner = this;
		}

		public void StopScanning()
		{
			if (Android.Device.Scanner == this)
			{
				Android.Device.Scanner = null;
			}
		}

		internal void Frame(byte[] bgra, int width, int height)
		{
			var reader = new BarcodeReaderGeneric();
			reader.Options.PossibleFormats = _options.PossibleFormats;
			reader.Options.TryHarder = _options.TryHarder;
			var result = reader.Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
			if (result != null && Android.Device.CameraPermissionGranted)
			{
				StopScanning();
				_callback(result);
			}
		}
	}
}

namespace ZXing.Net.Mobile.Android
{
	public static class PermissionsHandler
	{
		public static bool NeedsPermissionRequest(Context context) => !global::Android.Device.CameraPermissionGranted;

		/// <summary>The device answers the request as its user set it.</summary>
		public static System.Threading.Tasks.Task<bool> RequestPermissionsAsync(Activity activity)
			=> System.Threading.Tasks.Task.FromResult(global::Android.Device.CameraPermissionGranted);

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}
}
