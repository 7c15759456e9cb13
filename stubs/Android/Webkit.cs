// Stand-in for Android's WebView (Android.Webkit, Android.Net.Http): loads really fetch http(s) pages (GET, or
// POST with the body), read file:///android_asset/ from the app's Assets and take about:blank, then call the
// client's callbacks as a WebView does. It runs no script: the page's calls come through CallFromPage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Text;
using Android.Content;
using Android.Net.Http;
using Android.OS;
using Android.Views;

namespace Android.Net.Http
{
	public class SslError : Java.Lang.Object
	{
		public SslError(string url)
		{
			Url = url;
		}

		public string Url { get; }
	}
}

namespace Android.Webkit
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute
	{
	}

	public interface IValueCallback
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	public interface IWebResourceRequest
	{
		Android.Net.Uri Url { get; }
		bool IsForMainFrame { get; }
	}

	public enum ClientError
	{
		Connect = -6,
		FileNotFound = -14
	}

	public class WebResourceError : Java.Lang.Object
	{
		public ClientError ErrorCode { get; internal set; }
		public string Description { get; internal set; }
	}

	public class WebResourceResponse : Java.Lang.Object
	{
		public int StatusCode { get; internal set; }
	}

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
	}

	public class HttpAuthHandler : Java.Lang.Object
	{
		readonly Action<string> _proceed;

		internal HttpAuthHandler(Action<string> proceed)
		{
			_proceed = proceed;
		}

		public void Proceed(string username, string password) => _proceed(Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
		public void Cancel() => Device.WriteLog("I", "WebView", "authentication cancelled");
	}

	public class SslErrorHandler : Java.Lang.Object
	{
		public void Cancel() => Device.WriteLog("I", "WebView", "load cancelled on a certificate error");
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());

		public virtual void OnPageFinished(WebView view, string url)
		{
		}

		public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
		{
		}

		/// <summary>
		/// This stub forwards every error to the older overload, whatever IsForMainFrame says.
		/// Android's default forwards only main-frame errors, so a failed sub-resource reaches the
		/// older overload here but not on a device.
		/// </summary>
		public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
			=> OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());

		public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
		{
		}

		public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) => handler.Cancel();
		public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm) => handler.Cancel();
	}

	public class WebView : View
	{
		class Request : IWebResourceRequest
		{
			public Android.Net.Uri Url { get; set; }
			// The stand-in loads pages alone, never their sub-resources.
			public bool IsForMainFrame => true;
		}

		WebViewClient _client = new WebViewClient();
		readonly Dictionary<string, object> _interfaces = new Dictionary<string, object>();

		public WebView(Context context) : base(context)
		{
		}

		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		/// <summary>The scripts the app asked the page to run.</summary>
		public List<string> EvaluatedScripts { get; } = new List<string>();

		public void SetWebViewClient(WebViewClient client) => _client = client;
		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => _interfaces[interfaceName] = obj;

		/// <summary>
		/// This stub only records and logs the script, and it never calls resultCallback. Android
		/// runs the script in the page and passes its result to the callback.
		/// </summary>
		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			EvaluatedScripts.Add(script);
			Device.WriteLog("I", "WebView", "evaluate " + script);
		}

		/// <summary>
		/// The page calls interfaceName.method(argument), as page script does: on a thread of its own,
		/// reaching only methods marked [JavascriptInterface] with that exported name.
		/// </summary>
		public void CallFromPage(string interfaceName, string method, string argument)
		{
			var target = _interfaces[interfaceName];
			var call = target.GetType().GetMethods().First(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null
				&& m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method);
			System.Threading.Tasks.Task.Run(() => call.Invoke(target, new object[] { argument })).Wait();
		}

		public void LoadUrl(string url) => Load(url, null, null);
		public void PostUrl(string url, byte[] postData) => Load(url, postData, null);

		void Load(string url, byte[] postData, string credentials)
		{
			Url = url;
			Device.WriteLog("I", "WebView", (postData == null ? "load " : "post ") + url);
			if (url == "about:blank")
			{
				_client.OnPageFinished(this, url);
				return;
			}
			const string assets = "file:///android_asset/";
			if (url.StartsWith(assets))
			{
				if (File.Exists(Path.Combine(Device.AppDir, "Assets", url.Substring(assets.Length).Split('?', '#')[0])))
				{
					_client.OnPageFinished(this, url);
				}
				else
				{
					Error(url, ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND");
				}
				return;
			}

			SslPolicyErrors sslErrors = SslPolicyErrors.None;
			var handler = new HttpClientHandler
			{
				AllowAutoRedirect = false,
				ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => (sslErrors = errors) == SslPolicyErrors.None
			};
			HttpResponseMessage response;
			using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
			{
				try
				{
					var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
					if (postData != null)
					{
						request.Content = new ByteArrayContent(postData);
						request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
					}
					if (credentials != null)
					{
						request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
					}
					response = http.Send(request);
				}
				catch (Exception e)
				{
					if (sslErrors != SslPolicyErrors.None)
					{
						_client.OnReceivedSslError(this, new SslErrorHandler(), new SslError(url));
					}
					else
					{
						Error(url, ClientError.Connect, e.Message);
					}
					return;
				}
			}

			var uri = new System.Uri(url);
			var code = (int)response.StatusCode;
			if (code >= 300 && code < 400 && response.Headers.Location != null)
			{
				// A server's redirect is a navigation that the client may take over.
				var next = new Request { Url = Android.Net.Uri.Parse(new System.Uri(uri, response.Headers.Location).ToString()) };
				var overridden = Build.VERSION.SdkInt >= BuildVersionCodes.N
					? _client.ShouldOverrideUrlLoading(this, next)
					: _client.ShouldOverrideUrlLoading(this, next.Url.ToString());
				if (!overridden)
				{
					Load(next.Url.ToString(), null, null);
				}
				return;
			}
			var challenge = response.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme == "Basic");
			if (response.StatusCode == HttpStatusCode.Unauthorized && challenge != null)
			{
				var realm = challenge.Parameter?.Split('"').ElementAtOrDefault(1) ?? "";
				_client.OnReceivedHttpAuthRequest(this, new HttpAuthHandler(basic => Load(url, postData, basic)), uri.Host, realm);
				return;
			}
			if (code >= 400)
			{
				_client.OnReceivedHttpError(this, new Request { Url = Android.Net.Uri.Parse(url) }, new WebResourceResponse { StatusCode = code });
			}
			_client.OnPageFinished(this, url);
		}

		void Error(string url, ClientError code, string description)
		{
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
			{
				_client.OnReceivedError(this, new Request { Url = Android.Net.Uri.Parse(url) }, new WebResourceError { ErrorCode = code, Description = description });
			}
			else
			{
				_client.OnReceivedError(this, code, description, url);
			}
		}
	}
}
