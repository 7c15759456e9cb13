using System;
using Android.Content;
using Android.Net.Http;
using Android.OS;
using Android.Util;
using Android.Webkit;
using Android.Widget;

namespace KioskAndroid.Utillity
{
    /// <summary>
    /// Keeps every navigation inside this WebView and replaces failed loads with the fail page.
    /// </summary>
    public class CustomWebViewClient : WebViewClient
    {
        private int _retryCount;

        /// <summary>
        /// This older overload is called on devices that do not use the request-based error
        /// callback below.
        /// </summary>
        public override void OnReceivedError(WebView view, ClientError clientError, string description, string failingUrl)
        {
            // Handle error
            view.LoadUrl(Constants.FailUrl);
            Log.Error(Constants.Tag, "Received error: " + description);
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            // Any certificate error cancels the load.
            handler.Cancel();
        }

        /// <summary>
        /// Returning true means this client performs every load itself. The token is posted only to
        /// display URLs on the configured host, so other sites never receive it.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {        
            var securityToken = KioskActivity.KioskActivityInstance.KioskPreferences.GetSecurityToken();
            // Trim is called on the token, so GetSecurityToken must not return null.
            if (!string.IsNullOrEmpty(securityToken.Trim()) && IsConfiguredDisplayUrl(url))
            {
                var postData = $"securityToken={Java.Net.URLEncoder.Encode(securityToken, "UTF-8")}";
                view.PostUrl(url, System.Text.Encoding.UTF8.GetBytes(postData));
            }
            else
            {
                view.LoadUrl(url);
            }
            return true;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            Log.Debug(Constants.Tag, $@"OnPageFinished Setting latest successful URL: {url}");
            // Every finished page is recorded, and the freeze, midnight and Wi-Fi tasks reload
            // from this value. A finished page also ends any run of authentication tries.
            KioskActivity.KioskActivityInstance.KioskPreferences.SetLatestSuccessfulUrl(url, false);
            _retryCount = 0;
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // Errors of a sub-resource, such as an image, and from localhost:8080 are ignored so the
            // current page is not swapped for the fail page.
            if (!request.IsForMainFrame || (request.Url.Host == "localhost" && request.Url.Port == 8080))
            {
                // skip since the touchscreen is trying to access its own screen
                return;
            }

            // Handle error
            view.LoadUrl(Constants.FailUrl);
            Log.Error(Constants.Tag, $"Received error: {error.Description}");
        }

        public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {       
            base.OnReceivedHttpError(view, request, errorResponse);
            Log.Error(Constants.Tag, $"Received http error: {errorResponse.StatusCode}");
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            var securityToken = KioskActivity.KioskActivityInstance.KioskPreferences.GetSecurityToken();
            if (!string.IsNullOrEmpty(securityToken.Trim()) && IsConfiguredDisplayUrl(request.Url.ToString()))
            {
                var postData = $"securityToken={Java.Net.URLEncoder.Encode(securityToken, "UTF-8")}";
                view.PostUrl(request.Url.ToString(), System.Text.Encoding.UTF8.GetBytes(postData));
            }
            else
            {
                view.LoadUrl(request.Url.ToString());
            }
            return true;
        }

        private static bool IsConfiguredDisplayUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.ToLower().Contains("display.mvc/show/"))
            {
                return false;
            }

            var targetHost = Android.Net.Uri.Parse(url).Host;
            var configuredHost = Android.Net.Uri.Parse(KioskActivity.KioskActivityInstance.KioskPreferences.GetUrl() ?? string.Empty).Host;
            return !string.IsNullOrEmpty(targetHost) && string.Equals(targetHost, configuredHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Being async void, the handler is used after both awaits, and exceptions here are not
        /// seen by the caller.
        /// </summary>
        public async override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            var username = await KioskActivity.KioskActivityInstance.KioskPreferences.GetValue("Ad_UserName");
            var password = await KioskActivity.KioskActivityInstance.KioskPreferences.GetValue("Ad_Password");

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                Toast.MakeText(KioskActivity.KioskActivityInstance, "Authentication enabled, please provide a username and password in settings", ToastLength.Long).Show();
                view.LoadUrl(Constants.FailUrl);
                return;
            }

            // This is a hack for a bug in webview which sends http auth requests repeatedly
            // Basically if we have retried 5 times, we cancel. If we don't cancel, we retry the request 5 times
            if (_retryCount >= 5)
            {
                handler.Cancel();
                Toast.MakeText(KioskActivity.KioskActivityInstance, "Login Failed. Please provide a correct username and password in settings", ToastLength.Long).Show();
                _retryCount = 0;
            }
            else
            {
                // The counter belongs to the client instance and resets after a cancel or a
                // finished page.
                _retryCount++;
                handler.Proceed(username, password);
            }
        }
    }
}
