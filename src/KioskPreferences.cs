/*
 * Stores and reads the kiosk's settings in Android's default shared preferences, and keeps the AD
 * user name and password in Xamarin.Essentials SecureStorage. Each getter opens the preference
 * store again on every call and falls back to a fixed default when the key is absent, so a fresh
 * install behaves predictably. Writes commit synchronously, so a following read sees the new
 * value. Only the latest successful URL is filtered and normalised before being saved.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System;
using Android.Content;
using Android.Preferences;
using Android.Util;
using KioskAndroid.Utillity;
using Xamarin.Essentials;
using System.Threading.Tasks;

namespace KioskAndroid
{
	public class KioskPreferences
	{
		const string ReloadAtMidnightPreference = "MIDNIGHT";
		const string WifiFeaturesPreference = "wifi_features";
		const string PasswordPreference = "PASSWORD";
		const string NoRemindPreference = "NO_REMIND";
		const string KioskModePreference = "KIOSK_MODE";
		const string KioskBrightnessPreference = "KIOSK_BRIGHTNESS";
		const string LatestSuccessfulUrl = "KIOSK_SUCESS_URL";
		const string VisitorMode = "VISITOR_MODE";
		/// <summary>
		/// Only the context is kept; no preference handle is cached.
		/// </summary>
		readonly Context _context;

		public KioskPreferences(Context context)
		{
			_context = context;
		}

		public string GetUrl()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetString("URL", Constants.WelcomeUrl);
		}

		public string GetSecurityToken()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetString("SecurityToken", "");
		}

		public string GetVisitorToken()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetString("VisitorToken", "");
		}		

		public string GetPassword()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetString(PasswordPreference, "1234");
		}

		public string GetLatestSuccessfulUrl()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetString(LatestSuccessfulUrl, Constants.WelcomeUrl);
		}

		public bool IsReloadAtMidnightEnabled()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetBoolean(ReloadAtMidnightPreference, true);
		}

		public bool AreWifiFeaturesEnabled()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetBoolean(WifiFeaturesPreference, true);
		}

		public bool IsKioskModeEnabled()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetBoolean(KioskModePreference, false);
		}

		public bool IsNoRemind()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetBoolean(NoRemindPreference, false);
		}

		public bool IsVisitorMode()
		{
			return PreferenceManager.GetDefaultSharedPreferences(_context).GetBoolean(VisitorMode, false);
		}

		public float GetBrightness()
		{
			// Brightness is stored as text and parsed with the invariant culture, so the default
			// "0.5" reads as 0.5 even on locales that use a decimal comma.
			return float.Parse(PreferenceManager.GetDefaultSharedPreferences(_context).GetString(KioskBrightnessPreference, "0.5"), CultureInfo.InvariantCulture.NumberFormat);
		}

		public void SetNoRemind(bool noRemind)
		{
			SetBoolPreference(noRemind, NoRemindPreference);
		}

		void SetBoolPreference(bool value, string preference)
		{
			var prefs = PreferenceManager.GetDefaultSharedPreferences(_context);
			var editor = prefs.Edit();
			editor.PutBoolean(preference, value);
			editor.Commit();
		}

		/// <summary>
		/// A null or empty value is ignored even when forceSave is set; forceSave skips only the
		/// URL filter.
		/// </summary>
		public void SetLatestSuccessfulUrl(string value, bool forceSave = false)
		{
			var tempUrl = value;
			if (!string.IsNullOrEmpty(value))
			{
				// Without forceSave, blank pages, the failure page, malformed URLs and any URL
				// lacking "display.mvc" (case-insensitive) are not saved.
				if (!forceSave && (value == "about:blank"	|| value == Constants.FailUrl || !Android.Util.Patterns.WebUrl.Matcher(value).Matches() 
					|| !(value.ToLower()).Contains("display.mvc")))
				{
					Log.Debug(Constants.Tag, $"skip storing {tempUrl}");
					return;
				}
				var uriBuilder = new UriBuilder(value);
				var parameters = HttpUtility.ParseQueryString(uriBuilder.Query);
				// The query is rebuilt without refreshReason, so "?id=5&refreshReason=timer" is
				// stored as "?id=5" and reloads start from one canonical address.
				parameters.Remove("refreshReason");
				uriBuilder.Query = string.Join("&", parameters.Select(x => $"{x.Key}={x.Value}"));
				tempUrl = uriBuilder.ToString();
				Log.Debug(Constants.Tag, $"Saving to preferences {tempUrl}");
				try
				{
					var editor = PreferenceManager.GetDefaultSharedPreferences(_context).Edit();
					editor.PutString(LatestSuccessfulUrl, tempUrl);
					editor.Commit();
				}
				catch(Exception ex)
				{
					// A failed commit is only logged; the previous stored URL remains.
					Log.Debug(Constants.Tag,$"Error SetLatestSuccessfulUrl - {ex.Message}");
				}

				Log.Debug(Constants.Tag,$"Done SetLatestSuccessfulUrl - {tempUrl}");
			}
		}

		/// <summary>
		/// Being async void, callers cannot await this or see failures; SecureStorage errors are
		/// only logged.
		/// </summary>
		public async void SetAdPassword(string value)
		{
			try
			{
				await SecureStorage.SetAsync("Ad_Password", value);
			}
			catch (Exception ex)
			{
				Log.Error(Constants.Tag, ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns the secure value for the key, or an empty string when SecureStorage throws.
		/// </summary>
		public async Task<string> GetValue(string key)
		{
			try
			{
				return await SecureStorage.GetAsync(key);
			}
			catch (Exception ex)
			{
				Log.Error(Constants.Tag, ex.StackTrace);
				return string.Empty;
			}
		}

		public async void SetAdUserName(string value)
		{
			try
			{
				await SecureStorage.SetAsync("Ad_UserName", value);
			}
			catch (Exception ex)
			{
				Log.Error(Constants.Tag, ex.StackTrace);
			}
		}
	}
}
