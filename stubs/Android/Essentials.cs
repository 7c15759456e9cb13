// Stand-in for Xamarin.Essentials: secure storage kept in the device's data folder, and the platform hooks.
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
	public static class SecureStorage
	{
		static ISharedPreferences Store => new SharedPreferences(Android.Device.Package + ".xamarinessentials");

		/// <summary>A key that was never set gives null.</summary>
		public static Task<string> GetAsync(string key) => Task.FromResult(Store.GetString(key, null));

		public static Task SetAsync(string key, string value)
		{
			Store.Edit().PutString(key, value).Commit();
			return Task.CompletedTask;
		}
	}

	public static class Platform
	{
		public static void Init(Activity activity, Bundle bundle)
		{
		}

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}
}
