/*
 * Checks how playAndroidSound page calls become 9-byte commands to a status light on local TCP
 * port 5000, or fallback LED sounds when nothing answers there. Light opens the port before
 * returning, and its background task serves the given number of connections and hands back the
 * received commands for the asserts.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android;
using Xunit;

namespace KioskAndroid.Tests
{
	public class StatusLightTests
	{
		/// <summary>The light on port 5000: reads one command, answers a length byte and that many bytes.</summary>
		static Task<byte[][]> Light(int commands)
		{
			var listener = new TcpListener(IPAddress.Loopback, 5000);
			listener.Start();
			return Task.Run(() =>
			{
				using (listener.Server)
				{
					// ToArray runs every accept inside the using block; a lazy sequence would only
					// start accepting after the socket was disposed.
					return Enumerable.Range(0, commands).Select(_ =>
					{
						using var client = listener.AcceptTcpClient();
						var command = new byte[9];
						client.GetStream().ReadExactly(command);
						client.GetStream().Write(new byte[] { 2, 0, 0 });
						return command;
					}).ToArray();
				}
			});
		}

		[Fact]
		public void PageSoundSendsTheLightCommandOrPlaysTheFallbackSound()
		{
			var kiosk = Kiosk.Start();
			var light = Light(3);
			Kiosk.Page("playAndroidSound", "3_GREEN.wav");
			Kiosk.Page("playAndroidSound", "2_RED.wav");
			Kiosk.Page("playAndroidSound", "0_STOP.wav");
			// Result blocks until all three connections have been served.
			Assert.Equal(new byte[] { 9, 1, 0, 243, 1, 0, 255, 0, 5 }, light.Result[0]);
			Assert.Equal(new byte[] { 9, 1, 0, 243, 1, 255, 0, 0, 5 }, light.Result[1]);
			Assert.Equal(new byte[] { 9, 1, 0, 243, 0, 255, 0, 0, 4 }, light.Result[2]);
			Assert.Empty(kiosk.LedSounds.Played);

			// Light's socket is disposed by now, so the same names fall back to sounds 4, 8 and 1.
			Kiosk.Page("playAndroidSound", "3_GREEN.wav");
			Kiosk.Page("playAndroidSound", "2_RED.wav");
			Kiosk.Page("playAndroidSound", "0_STOP.wav");
			Assert.Equal(new[] { 4, 8, 1 }, kiosk.LedSounds.Played);
		}

		[Fact]
		public void VolumeZeroIsOffAnythingButGreenIsRedAndABadNameIsOnlyLogged()
		{
			var kiosk = Kiosk.Start();
			// No light listens here, so 0_GREEN plays 1, as 0_STOP did above.
			Kiosk.Page("playAndroidSound", "0_GREEN.wav");
			Kiosk.Page("playAndroidSound", "5_BLUE.wav");
			Kiosk.Page("playAndroidSound", "1_GREEN.wav");
			Assert.Equal(new[] { 1, 11, 2 }, kiosk.LedSounds.Played);

			// A name without the number_ prefix only logs an error and plays nothing.
			Kiosk.Page("playAndroidSound", "x");
			Assert.Contains(Device.Log, line => line.Contains("E/KIOSKActivity"));
			Assert.Equal(3, kiosk.LedSounds.Played.Count);
		}

		[Fact]
		public void PageSoundPlaysNothingWhileSettingsAreTheLatestActivity()
		{
			var kiosk = Kiosk.Start();
			PositionCheckerService.LatestActivity = PositionCheckerService.Activity.Setting;
			Kiosk.Page("playAndroidSound", "3_GREEN.wav");
			Assert.Empty(kiosk.LedSounds.Played);
		}
	}
}
