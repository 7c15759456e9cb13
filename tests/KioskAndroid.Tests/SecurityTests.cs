/*
 * Checks the kiosk's guarded loads through a loopback Server. A redirect to a show page on the
 * configured host is resent as a POST carrying the security token. Basic authentication answers
 * with the directory account and gives up after a limited number of tries. A self-signed
 * certificate cancels the load, and the server check tells a listening port from a closed one.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Android;
using KioskAndroid.Utillity;
using Xunit;

namespace KioskAndroid.Tests
{
	public class SecurityTests
	{
		/// <summary>/go/PATH redirects to /PATH: a navigation of the page's own.</summary>
		static bool Redirect(HttpListenerContext context)
		{
			if (!context.Request.Url.AbsolutePath.StartsWith("/go/"))
			{
				return false;
			}
			// Substring(3) keeps the slash: "/go/display.mvc/show/2" becomes
			// "/display.mvc/show/2".
			context.Response.Redirect(context.Request.Url.AbsolutePath.Substring(3));
			return true;
		}

		[Fact]
		public void ShowPageNavigationOnTheConfiguredHostPostsTheSecurityToken()
		{
			using var server = new Server { Handle = Redirect };
			var kiosk = Kiosk.Start(("SecurityToken", "a b&c"), ("URL", server.Root + "/display.mvc/show/1"));
			kiosk.LoadUrl(server.Root + "/go/display.mvc/show/2");
			// The token is form-encoded: the space turns to '+' and '&' to "%26".
			Assert.Equal("POST /display.mvc/show/2 securityToken=a+b%26c", server.Last);
			kiosk.LoadUrl(server.Root + "/go/display.mvc/list");
			// A list page is not a show page, so it gets no token.
			Assert.Equal("GET /display.mvc/list", server.Last);

			Kiosk.Set(("URL", "http://localhost/display.mvc/show/1"));
			kiosk.LoadUrl(server.Root + "/go/display.mvc/show/2");
			Assert.Equal("GET /display.mvc/show/2", server.Last);

			// A blank token is not sent.
			Kiosk.Set(("URL", server.Root + "/display.mvc/show/1"), ("SecurityToken", " "));
			kiosk.LoadUrl(server.Root + "/go/display.mvc/show/2");
			Assert.Equal("GET /display.mvc/show/2", server.Last);
		}

		[Fact]
		public void BasicAuthenticationUsesTheDirectoryAccountAndGivesUpAfterFiveTries()
		{
			using var server = new Server();
			server.Handle = context =>
			{
				// Only the right account passes to the plain page; every other request gets a 401
				// with a Basic challenge.
				if (context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("kiosk:secret")))
				{
					return false;
				}
				context.Response.StatusCode = 401;
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"display\"");
				return true;
			};
			var kiosk = Kiosk.Start();
			var page = server.Root + "/display.mvc/show/1";
			// With no account stored, the kiosk lands on the fail page and shows a toast.
			kiosk.LoadUrl(page);
			Assert.Equal(Constants.FailUrl, kiosk.WebView.Url);
			Assert.StartsWith("Authentication enabled", Device.Toasts[^1]);

			kiosk.KioskPreferences.SetAdUserName("kiosk");
			kiosk.KioskPreferences.SetAdPassword("wrong");
			server.Requests.Clear();
			kiosk.LoadUrl(page);
			// One first request plus five retries with the wrong password, then the kiosk gives
			// up.
			Assert.Equal(6, server.Requests.Count);
			Assert.StartsWith("Login Failed", Device.Toasts[^1]);
			Assert.Equal(Constants.WelcomeUrl, kiosk.KioskPreferences.GetLatestSuccessfulUrl());

			kiosk.KioskPreferences.SetAdPassword("secret");
			var toasts = Device.Toasts.Count;
			// Six loads in a row, one more than the try limit, all succeed and add no toast.
			for (var i = 0; i < 6; i++)
			{
				kiosk.LoadUrl(page);
			}
			Assert.Equal(page, kiosk.KioskPreferences.GetLatestSuccessfulUrl());
			Assert.Equal(toasts, Device.Toasts.Count);
		}

		[Fact]
		public void UntrustedCertificateCancelsTheLoad()
		{
			using var key = RSA.Create(2048);
			using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
				.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var served = Task.Run(() =>
			{
				using var client = listener.AcceptTcpClient();
				using var tls = new SslStream(client.GetStream());
				try
				{
					tls.AuthenticateAsServer(certificate);
					// Holds the connection until the kiosk sends data or drops it after rejecting
					// the certificate.
					tls.ReadByte();
				}
				catch (Exception)
				{
					// The kiosk drops the connection.
				}
			});
			var kiosk = Kiosk.Start();
			var page = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/display.mvc/show/1";
			kiosk.LoadUrl(page);
			// Waits for the handshake to end before the listener is stopped.
			served.Wait();
			listener.Stop();
			// The view's URL is the page, but the kept URL stays at the welcome page because the
			// load never finished.
			Assert.Equal(page, kiosk.WebView.Url);
			Assert.Equal(Constants.WelcomeUrl, kiosk.KioskPreferences.GetLatestSuccessfulUrl());
		}

		[Fact]
		public void ServerCheckIsTrueOnlyForAListeningPort()
		{
			using var server = new Server();
			Kiosk.Start();
			Assert.True(HttpUtility.IsConnectedToServer(server.Root, 2000));
			// Port 1 is expected to have nothing listening.
			Assert.False(HttpUtility.IsConnectedToServer("http://127.0.0.1:1/", 2000));
		}
	}
}
