/*
 * Shows a full-screen ZXing scanner for QR codes and hands the scanned text back to the kiosk
 * activity. OnCreate sets up an immersive window, the cancel button and QR-only scanner options.
 * OnResume requests camera permissions when needed. It then either adds a CustomScannerFragment,
 * which starts scanning from its own OnCreateView, or restarts scanning on the fragment it already
 * holds; OnPause stops scanning. A non-empty result goes to KioskActivity.OnQrScanCompleted and
 * closes the activity, while back or cancel reports an empty string instead.
 */
using Android.App;
using Android.OS;
using Android.Support.V4.App;
using Android.Runtime;
using Android.Content.PM;
using Android.Util;
using Android.Views;
using Android.Widget;
using ZXing.Mobile;
using System.Collections.Generic;
using ZXing;
using ZXing.Net.Mobile.Android;

namespace KioskAndroid
{
    /// <summary>
    /// Handling orientation, screen size and keyboard changes itself keeps the activity, and with it
    /// the running scanner fragment, from being recreated on rotation.
    /// </summary>
    [Activity(Label = "QrFragmentActivity", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
    public class QrFragmentActivity : FragmentActivity
    {
        /// <summary>
        /// Set in OnCreate and read by CustomScannerFragment when its view is created; OnResume
        /// always follows OnCreate, so the options exist before the fragment is added.
        /// </summary>
        public MobileBarcodeScanningOptions ScannerOptions { get; private set; }

        /// <summary>
        /// Stays null until the first OnResume, then is reused across every later pause and resume.
        /// </summary>
        private ZXingScannerFragment _scanFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(WindowManagerFlags.Fullscreen | WindowManagerFlags.KeepScreenOn | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.LayoutInScreen);
            var decor = Window.DecorView;
            // The new flags are OR-ed into the current visibility bits, so flags that are already
            // set are kept.
            var newUiOptions = (int)decor.SystemUiVisibility;

            newUiOptions |= (int)SystemUiFlags.Fullscreen;
            newUiOptions |= (int)SystemUiFlags.HideNavigation;
            newUiOptions |= (int)SystemUiFlags.Immersive;
            decor.SystemUiVisibility = (StatusBarVisibility)newUiOptions;

            SetContentView(KioskAndroid.Resource.Layout.QrFragmentActivity);
           
            var cancelButton = (Button)FindViewById(KioskAndroid.Resource.Id.cancelButton);
            cancelButton.Click += (sender, e) => OnBackPressed();
            // Reads the label from the kiosk activity, which must already exist when this activity
            // is created.
            cancelButton.Text = KioskActivity.KioskActivityInstance.CancelText;

            ScannerOptions = new MobileBarcodeScanningOptions {
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                UseFrontCameraIfAvailable = true,
                TryHarder = false,
                AutoRotate = false
            };
        }

        protected override void OnResume()
        {
            base.OnResume();

            var needsPermission = PermissionsHandler.NeedsPermissionRequest(this);
            if (needsPermission)
            {
                // The request runs asynchronously; the fragment is still set up below without
                // waiting for the user's answer.
                PermissionsHandler.RequestPermissionsAsync(this);
            }

            // this next block is needed because otherwise the camera will sometimes give some weird photos
            // and will not scan the correct barcodes
            if (_scanFragment == null)
            {
                _scanFragment = new CustomScannerFragment();
                SupportFragmentManager
                    .BeginTransaction()
                    .Replace(KioskAndroid.Resource.Id.scannerFragment, _scanFragment)
                    .Commit();
                // Runs the commit at once, so the fragment is attached and its OnCreateView has
                // started scanning before OnResume returns.
                SupportFragmentManager
                    .ExecutePendingTransactions();
            }
            else
            {
                // OnPause stopped the scanner on this reused fragment, so scanning must be started
                // again here.
                _scanFragment.StartScanning(HandleScanResult, ScannerOptions);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnPause()
        {
            // Releases the camera while paused. OnResume starts scanning again on the reused
            // fragment.
            _scanFragment?.StopScanning();
            base.OnPause();
        }

        public void HandleScanResult(Result result)
        {
            // A null or empty result only shows a toast; the activity stays open and the kiosk
            // activity is not told.
            if (result == null || string.IsNullOrEmpty(result.Text))
            {
                Log.Info("QRSCAN", "No result from scanning");
                RunOnUiThread(() => Toast.MakeText(this, "Scanning Cancelled", ToastLength.Long).Show());
                return;
            }

            Log.Info("QRSCAN", $"Scanned: {result.Text}");
            KioskActivity.KioskActivityInstance.OnQrScanCompleted(result.Text);
            // Finish, like the toast above, is posted through RunOnUiThread so that it runs on the
            // UI thread whatever thread delivers the result.
            RunOnUiThread(() =>
            {
                Finish();
            });
        }

        public override void OnBackPressed()
        {
            // An empty string tells the kiosk activity that no code was scanned. The cancel button
            // reaches this path too.
            KioskActivity.KioskActivityInstance.OnQrScanCompleted("");
            base.OnBackPressed();
        }
    }

    public class CustomScannerFragment : ZXingScannerFragment
    {
        /// <summary>
        /// The cast requires the host to be a QrFragmentActivity, whose HandleScanResult and
        /// ScannerOptions drive the scan that starts as soon as the view exists.
        /// </summary>
        public override View OnCreateView(LayoutInflater layoutInflater, ViewGroup viewGroup, Bundle bundle)
        {
            View view = base.OnCreateView(layoutInflater, viewGroup, bundle);
            var activity = (QrFragmentActivity) base.Activity;
            StartScanning(activity.HandleScanResult, activity.ScannerOptions);

            return view;
        }
    }
}
