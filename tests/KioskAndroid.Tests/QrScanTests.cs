/*
 * Drives the page-started QR scan. The page calls initQrScan with the cancel button's text, the
 * scanner activity opens, and whatever it ends with goes back to the page as an onQrScanCompleted
 * script call. A scanned code is sent as its text, and a cancel or a back press is sent as an
 * empty text.
 */
using Android;
using Android.Widget;
using Xunit;
using ZXing;
using ZXing.Common;

namespace KioskAndroid.Tests
{
	public class QrScanTests
	{
		static QrFragmentActivity OpenScanner(string cancelText)
		{
			Kiosk.Page("initQrScan", cancelText);
			Assert.True(Kiosk.WaitFor(() => Device.Top is QrFragmentActivity));
			return (QrFragmentActivity)Device.Top;
		}

		static void ShowToCamera(BarcodeFormat format, string text)
		{
			// The writer's pixels come as four bytes each, the layout ShowToCamera takes.
			var writer = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = 240, Height = 240 } };
			var picture = writer.Write(text);
			Device.ShowToCamera(picture.Pixels, picture.Width, picture.Height);
		}

		[Fact]
		public void PageQrScanHandsTheCodeBackToThePage()
		{
			var kiosk = Kiosk.Start();
			var scanner = OpenScanner("Abbrechen");
			Assert.Equal("Abbrechen", ((Button)scanner.FindViewById(Resource.Id.cancelButton)).Text);

			// A blank frame and a CODE_128 code both give the page nothing, and the scanner stays
			// open.
			Device.ShowToCamera(new byte[240 * 240 * 4], 240, 240);
			ShowToCamera(BarcodeFormat.CODE_128, "visitor-42");
			Assert.Same(scanner, Device.Top);
			Assert.Empty(kiosk.WebView.EvaluatedScripts);

			// The screen going off and on must not stop the scan.
			Device.ScreenOn = false;
			Device.ScreenOn = true;
			ShowToCamera(BarcodeFormat.QR_CODE, "visitor-42");
			Assert.Equal("onQrScanCompleted(\"visitor-42\")", Assert.Single(kiosk.WebView.EvaluatedScripts));
			Assert.Same(kiosk, Device.Top);
		}

		[Fact]
		public void CancelButtonOrBackHandsAnEmptyTextToThePage()
		{
			var kiosk = Kiosk.Start();
			OpenScanner("Cancel").FindViewById(Resource.Id.cancelButton).PerformClick();
			Assert.Same(kiosk, Device.Top);
			OpenScanner("Cancel");
			Device.PressBack();
			Assert.Same(kiosk, Device.Top);
			Assert.Equal(new[] { "onQrScanCompleted(\"\")", "onQrScanCompleted(\"\")" }, kiosk.WebView.EvaluatedScripts);
		}
	}
}
