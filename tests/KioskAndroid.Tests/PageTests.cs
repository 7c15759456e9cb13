/*
 * Checks how the kiosk picks and remembers its page. It starts on the bundled welcome page and
 * keeps a successfully loaded display page, minus refreshReason, as the latest URL. It switches to
 * the error page when a main load fails, and it reopens the kept page after a restart. The other
 * tests drive the kept-URL rules straight through KioskPreferences and pin down the query parser
 * in the app's own HttpUtility.
 */
using System;
using Android;
using Android.Webkit;
using KioskAndroid.Utillity;
using Xunit;

namespace KioskAndroid.Tests
{
	public class PageTests
	{
		/// <summary>
		/// A failed request for a picture inside the page, not the page itself; IsForMainFrame is
		/// false so the client can tell the two apart.
		/// </summary>
		class Image : IWebResourceRequest
		{
			public Android.Net.Uri Url => Android.Net.Uri.Parse("http://127.0.0.1:1/logo.png");
			public bool IsForMainFrame => false;
		}

		[Fact]
		public void KioskShowsTheWelcomePageThenKeepsTheDisplayPageItFinished()
		{
			using var server = new Server();
			var kiosk = Kiosk.Start();
			Assert.Equal("file:///android_asset/welcome.html", kiosk.WebView.Url);

			kiosk.LoadUrl(server.Root + "/display.mvc/show/1?id=7&refreshReason=x");
			kiosk.LoadUrl(server.Root + "/news.html");
			Assert.Equal("GET /news.html", server.Last);
			// Nothing listens on port 1, so the load fails with a connect error and the kiosk
			// moves to its error page.
			kiosk.LoadUrl("http://127.0.0.1:1/display.mvc/show/2");
			Assert.Equal("file:///android_asset/error.html", kiosk.WebView.Url);
			// The failed load and the non-display news page both left the kept URL alone, and
			// refreshReason was stripped from the first page's query.
			Assert.Equal(server.Root + "/display.mvc/show/1?id=7", kiosk.KioskPreferences.GetLatestSuccessfulUrl());

			// A failed image of the page leaves the page as it is.
			kiosk.LoadUrl(server.Root + "/news.html");
			// Calls the app's client directly, with an error whose code and description are left
			// at their defaults.
			new CustomWebViewClient().OnReceivedError(kiosk.WebView, new Image(), new WebResourceError());
			Assert.Equal(server.Root + "/news.html", kiosk.WebView.Url);

			// Reboots on the same data folder, so the kept URL survives and is loaded at start.
			kiosk = Kiosk.Restart(Device.DataDir);
			Assert.Equal(server.Root + "/display.mvc/show/1?id=7", kiosk.WebView.Url);
		}

		[Fact]
		public void LatestUrlKeepsOnlyDisplayPagesUnlessForced()
		{
			var preferences = Kiosk.Start().KioskPreferences;
			// refreshReason is dropped from the middle of the query while a and b keep their
			// order.
			preferences.SetLatestSuccessfulUrl("http://example.test:8765/Display.mvc/show/1?a=1&refreshReason=x&b=2");
			const string kept = "http://example.test:8765/Display.mvc/show/1?a=1&b=2";
			Assert.Equal(kept, preferences.GetLatestSuccessfulUrl());

			// Blank page, fail page, non-display http page, non-http scheme, empty and null all
			// leave the kept URL as it was.
			foreach (var skipped in new[] { "about:blank", Constants.FailUrl, "http://example.test/index.html", "ftp://example.test/display.mvc", "", null })
			{
				preferences.SetLatestSuccessfulUrl(skipped);
				Assert.Equal(kept, preferences.GetLatestSuccessfulUrl());
			}
			preferences.SetLatestSuccessfulUrl("http://example.test:8765/index.html", true);
			Assert.Equal("http://example.test:8765/index.html", preferences.GetLatestSuccessfulUrl());
		}

		[Fact]
		public void QueryParsingSplitsOnTheFirstEqualsAndRebuildsTheQuery()
		{
			// b=x=y splits on its first '=' only, and %20 is decoded; ToString rebuilds the query
			// from the decoded values without encoding them again.
			var query = HttpUtility.ParseQueryString("?a=1&b=x=y&c=%20d");
			Assert.Equal("x=y", query["b"]);
			Assert.Equal("a=1&b=x=y&c= d", query.ToString());
			Assert.Equal(2, HttpUtility.ParseQueryString("a=1&amp;b=2").Count);
			Assert.Empty(HttpUtility.ParseQueryString("?"));
			// A key without '=' and a trailing '&' are both dropped.
			Assert.Equal("a=1", HttpUtility.ParseQueryString("a=1&b&").ToString());
			// A repeated key throws instead of keeping either value.
			Assert.Throws<ArgumentException>(() => HttpUtility.ParseQueryString("a=1&a=2"));
			Assert.Throws<ArgumentNullException>(() => HttpUtility.ParseQueryString(null));
		}
	}
}
