// Stand-in for the Android support libraries (Android.Support.V4.App, Android.Support.V7.App,
// Android.Support.V7.Preferences): fragments with their lifecycle, and preference screens inflated from the
// app's preference XML, bound to the default shared preferences.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Views;

namespace Android.Support.V4.App
{
	public class Fragment : Java.Lang.Object
	{
		public FragmentActivity Activity { get; internal set; }
		public string Tag { get; internal set; }

		internal virtual void Create()
		{
		}

		/// <summary>
		/// The default view here is an empty FrameLayout, while the support library's Fragment
		/// returns null from OnCreateView.
		/// </summary>
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new Android.Widget.FrameLayout(Activity);

		public virtual void OnResume()
		{
		}

		public virtual void OnPause()
		{
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager _manager;
		readonly List<Action> _operations = new List<Action>();

		internal FragmentTransaction(FragmentManager manager)
		{
			_manager = manager;
		}

		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag = null)
		{
			_operations.Add(() => _manager.Add(containerViewId, fragment, tag));
			return this;
		}

		/// <summary>The transaction runs later on the main loop, or at ExecutePendingTransactions.</summary>
		public int Commit()
		{
			_manager.Pending.AddRange(_operations);
			Device.Post(() => _manager.ExecutePendingTransactions(), 0, _manager);
			return 0;
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity _activity;
		internal readonly List<Action> Pending = new List<Action>();
		internal readonly List<Fragment> Fragments = new List<Fragment>();

		internal FragmentManager(FragmentActivity activity)
		{
			_activity = activity;
		}

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		public bool ExecutePendingTransactions()
		{
			var pending = Pending.ToList();
			Pending.Clear();
			pending.ForEach(p => p());
			return pending.Count > 0;
		}

		public Fragment FindFragmentByTag(string tag) => Fragments.FirstOrDefault(f => f.Tag == tag);

		internal void Add(int containerViewId, Fragment fragment, string tag)
		{
			var container = (ViewGroup)_activity.FindViewById(containerViewId);
			container.RemoveAllViews();
			if (_activity.IsResumed)
			{
				Fragments.ForEach(f => f.OnPause());
			}
			// Every fragment of the activity is dropped, whatever its container, and a replaced
			// fragment gets only OnPause. The support library's replace removes just the fragments
			// in the given container and takes them through their stop and destroy steps.
			Fragments.Clear();
			Fragments.Add(fragment);
			fragment.Activity = _activity;
			fragment.Tag = tag;
			fragment.Create();
			container.AddView(fragment.OnCreateView(new LayoutInflater(), container, null));
			if (_activity.IsResumed)
			{
				fragment.OnResume();
			}
		}
	}

	public class FragmentActivity : Android.App.Activity
	{
		public FragmentActivity()
		{
			SupportFragmentManager = new FragmentManager(this);
		}

		public FragmentManager SupportFragmentManager { get; }
		internal bool IsResumed { get; private set; }

		internal override void Resume()
		{
			var wasResumed = IsResumed;
			base.Resume();
			IsResumed = !Device.HomeInFront;
			if (!wasResumed && IsResumed)
			{
				SupportFragmentManager.Fragments.ForEach(f => f.OnResume());
			}
			SupportFragmentManager.ExecutePendingTransactions();
		}

		internal override void Pause()
		{
			if (IsResumed)
			{
				IsResumed = false;
				SupportFragmentManager.Fragments.ForEach(f => f.OnPause());
			}
			base.Pause();
		}
	}
}

namespace Android.Support.V7.App
{
	public class AppCompatActivity : FragmentActivity
	{
	}
}

namespace Android.Support.V7.Preferences
{
	public class Preference : Java.Lang.Object
	{
		string _summary;

		public string Key { get; internal set; }
		public string Title { get; set; }
		public virtual string Summary { get => _summary; set => _summary = value; }
		internal bool Persistent = true;
		internal string DefaultValue;
		internal PreferenceGroup Parent;
		public ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(null);

		public class PreferenceClickEventArgs : EventArgs
		{
			public PreferenceClickEventArgs(bool handled)
			{
				Handled = handled;
			}

			public bool Handled { get; set; }
		}

		public class PreferenceChangeEventArgs : EventArgs
		{
			public PreferenceChangeEventArgs(bool handled, object newValue)
			{
				Handled = handled;
				NewValue = newValue;
			}

			/// <summary>True accepts the new value.</summary>
			public bool Handled { get; set; }
			public object NewValue { get; }
		}

		public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
		public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

		/// <summary>A user's tap: the preference's own click, then the click listener.</summary>
		public void PerformClick()
		{
			OnClick();
			PreferenceClick?.Invoke(this, new PreferenceClickEventArgs(true));
		}

		protected virtual void OnClick()
		{
		}

		/// <summary>Asks the change listener; a user's edit sets the new value only when this answers true.</summary>
		public bool CallChangeListener(object newValue)
		{
			if (PreferenceChange == null)
			{
				return true;
			}
			var args = new PreferenceChangeEventArgs(true, newValue);
			PreferenceChange(this, args);
			return args.Handled;
		}

		internal bool ShouldPersist => Persistent && Key != null;

		/// <summary>Takes the stored value, storing the XML default first where there is none yet.</summary>
		internal void SetInitialValue()
		{
			if (ShouldPersist && SharedPreferences.Contains(Key))
			{
				Restore();
			}
			else if (DefaultValue != null)
			{
				SetDefault(DefaultValue);
			}
		}

		internal virtual void Restore()
		{
		}

		internal virtual void SetDefault(string value)
		{
		}

		protected void PersistString(string value)
		{
			if (ShouldPersist)
			{
				SharedPreferences.Edit().PutString(Key, value).Commit();
			}
		}
	}

	public class PreferenceGroup : Preference
	{
		readonly List<Preference> _preferences = new List<Preference>();

		public bool AddPreference(Preference preference)
		{
			if (!_preferences.Contains(preference))
			{
				_preferences.Add(preference);
				preference.Parent = this;
			}
			return true;
		}

		public bool RemovePreference(Preference preference)
		{
			preference.Parent = null;
			return _preferences.Remove(preference);
		}

		internal Preference Find(string key) => Key == key ? this
			: _preferences.Select(p => p is PreferenceGroup g ? g.Find(key) : p.Key == key ? p : null).FirstOrDefault(p => p != null);

		internal IEnumerable<Preference> All => _preferences.SelectMany(p => p is PreferenceGroup g ? new[] { p }.Concat(g.All) : new[] { p });
	}

	public class PreferenceCategory : PreferenceGroup
	{
	}

	public class PreferenceScreen : PreferenceGroup
	{
	}

	public class TwoStatePreference : Preference
	{
		bool _checked;

		public bool Checked
		{
			get => _checked;
			set
			{
				_checked = value;
				if (ShouldPersist)
				{
					SharedPreferences.Edit().PutBoolean(Key, value).Commit();
				}
			}
		}

		protected override void OnClick()
		{
			var newValue = !Checked;
			if (CallChangeListener(newValue))
			{
				Checked = newValue;
			}
		}

		internal override void Restore() => _checked = SharedPreferences.GetBoolean(Key, false);
		internal override void SetDefault(string value) => Checked = bool.Parse(value);
	}

	public class CheckBoxPreference : TwoStatePreference
	{
	}

	public class EditTextPreference : Preference
	{
		string _text;

		public string Text
		{
			get => _text;
			set
			{
				_text = value;
				PersistString(value);
			}
		}

		internal override void Restore() => _text = SharedPreferences.GetString(Key, null);
		internal override void SetDefault(string value) => Text = value;
	}

	public class ListPreference : Preference
	{
		string _value;

		public string Value
		{
			get => _value;
			set
			{
				_value = value;
				PersistString(value);
			}
		}

		/// <summary>Shown as Android formats a list's summary: %% shows as %.</summary>
		public override string Summary { get => base.Summary?.Replace("%%", "%"); set => base.Summary = value; }

		internal override void Restore() => _value = SharedPreferences.GetString(Key, null);
		internal override void SetDefault(string value) => Value = value;
	}

	public abstract class PreferenceFragmentCompat : Fragment
	{
		public PreferenceScreen PreferenceScreen { get; private set; }

		public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

		internal override void Create() => OnCreatePreferences(null, null);

		public Preference FindPreference(string key) => PreferenceScreen.Find(key);

		/// <summary>Inflates the app's preference XML; each preference takes its stored value or its default.</summary>
		public void AddPreferencesFromResource(int preferencesResId)
		{
			// Each call replaces the whole screen here. The support library merges the inflated
			// preferences into the screen that is already set.
			PreferenceScreen = (PreferenceScreen)Inflate(XDocument.Load(Device.ResourceFile(preferencesResId)).Root);
			foreach (var preference in PreferenceScreen.All)
			{
				preference.SetInitialValue();
			}
		}

		static Preference Inflate(XElement element)
		{
			// Only the short class name is looked up, and only in this namespace. A fully
			// qualified name, such as a custom preference class, finds no type, and creating the
			// instance throws. The support library's inflater also resolves fully qualified class
			// names.
			var type = typeof(Preference).Assembly.GetType("Android.Support.V7.Preferences." + element.Name.LocalName);
			var preference = (Preference)Activator.CreateInstance(type);
			preference.Key = (string)element.Attribute(Device.AndroidXml + "key");
			preference.Title = (string)element.Attribute(Device.AndroidXml + "title");
			preference.Summary = (string)element.Attribute(Device.AndroidXml + "summary");
			preference.DefaultValue = (string)element.Attribute(Device.AndroidXml + "defaultValue");
			preference.Persistent = (string)element.Attribute(Device.AndroidXml + "persistent") != "false";
			foreach (var child in element.Elements())
			{
				((PreferenceGroup)preference).AddPreference(Inflate(child));
			}
			return preference;
		}
	}
}
