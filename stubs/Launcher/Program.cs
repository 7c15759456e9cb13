// Stand-in for the host's part: boots the stand-in device with the app installed (data in ./device-data),
// starts the app's MainLauncher activity and runs the main loop until the app ends, or for the seconds given.
using System;
using System.Globalization;
using System.IO;

Android.Device.Boot(typeof(KioskAndroid.Resource).Assembly, Path.GetFullPath("device-data"));
Android.Device.Launch();
Android.Device.Run(args.Length > 0 ? TimeSpan.FromSeconds(double.Parse(args[0], CultureInfo.InvariantCulture)) : null);
Android.Device.PowerOff();
