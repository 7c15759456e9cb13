// Stand-in for Android's views (Android.Views, Android.Views.Animations, Android.Widget, Android.Graphics,
// Android.Text): layouts inflated from the app's resource files through its Resource ids; views, images,
// toasts and windows keep what they show so that a reader can see it and press a button.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;

namespace Android
{
	public static class Resource
	{
		public static class Style
		{
			public const int Theme = 0x01030005;
		}
	}
}

namespace Android.Views
{
	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper()
		{
		}

		public ContextThemeWrapper(Context context, int themeResId)
		{
		}
	}

	public class View : Java.Lang.Object
	{
		internal Action DefaultClick;

		public View(Context context)
		{
		}

		public int Id { get; set; }
		public StatusBarVisibility SystemUiVisibility { get; set; }
		public Views.Animations.Animation Animation { get; private set; }

		/// <summary>Click handlers take the place of the view's own click, as a listener set on it does.</summary>
		public event EventHandler Click;

		public bool PerformClick()
		{
			if (Click != null)
			{
				Click(this, EventArgs.Empty);
			}
			else
			{
				DefaultClick?.Invoke();
			}
			return true;
		}

		public virtual View FindViewById(int id) => Id == id ? this : null;

		public void StartAnimation(Views.Animations.Animation animation) => Animation = animation;
		public void ClearAnimation() => Animation = null;

		/// <summary>
		/// The root is ignored and the new view stays detached. Android's View.inflate adds the
		/// inflated view to a root that is not null.
		/// </summary>
		public static View Inflate(Context context, int resource, ViewGroup root) => LayoutInflater.Inflate(context, resource);
	}

	public class ViewGroup : View
	{
		public ViewGroup(Context context) : base(context)
		{
		}

		public List<View> Children { get; } = new List<View>();

		public void AddView(View child) => Children.Add(child);
		public void RemoveAllViews() => Children.Clear();

		public override View FindViewById(int id) => base.FindViewById(id) ?? Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
	}

	/// <summary>Builds the views of a layout resource of the app.</summary>
	public class LayoutInflater : Java.Lang.Object
	{
		internal static View Inflate(Context context, int resource) => Build(context, XDocument.Load(Device.ResourceFile(resource)).Root);

		static View Build(Context context, XElement element)
		{
			var name = element.Name.LocalName.Split('.').Last();
			var type = typeof(View).Assembly.GetTypes().First(t => t.Name == name && typeof(View).IsAssignableFrom(t));
			var view = (View)Activator.CreateInstance(type, context);
			var id = (string)element.Attribute(Device.AndroidXml + "id");
			if (id != null)
			{
				view.Id = Device.IdOf(id);
			}
			if (view is Widget.TextView text)
			{
				text.Text = Device.ResourceValue((string)element.Attribute(Device.AndroidXml + "text"));
			}
			foreach (var child in element.Elements())
			{
				((ViewGroup)view).AddView(Build(context, child));
			}
			return view;
		}
	}

	public class WindowManagerLayoutParams : Java.Lang.Object
	{
		public float ScreenBrightness { get; set; } = -1f;
	}

	public class Window : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; private set; }
		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
		public ViewGroup DecorView { get; } = new ViewGroup(null);

		public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
		public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 0x80,
		LayoutInScreen = 0x100,
		Fullscreen = 0x400,
		ForceNotFullscreen = 0x800,
		ShowWhenLocked = 0x80000
	}

	[Flags]
	public enum SystemUiFlags
	{
		HideNavigation = 0x2,
		Fullscreen = 0x4,
		Immersive = 0x800,
		ImmersiveSticky = 0x1000
	}

	[Flags]
	public enum StatusBarVisibility
	{
		Visible = 0
	}

	public enum WindowFeatures
	{
		NoTitle = 1
	}

	[Flags]
	public enum GravityFlags
	{
		Center = 0x11
	}
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object
	{
		/// <summary>The root element of the animation resource, e.g. alpha.</summary>
		public string Kind { get; internal set; }
	}

	public static class AnimationUtils
	{
		public static Animation LoadAnimation(Context context, int id) => new Animation { Kind = XDocument.Load(Device.ResourceFile(id)).Root.Name.LocalName };
	}
}

namespace Android.Graphics
{
	public class Bitmap : Java.Lang.Object
	{
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 0x1,
		TextVariationPassword = 0x80
	}
}

namespace Android.Widget
{
	using Android.Views;

	public class TextView : View
	{
		public TextView(Context context) : base(context)
		{
		}

		public string Text { get; set; }
		public GravityFlags Gravity { get; set; }
		public Text.InputTypes InputType { get; set; }
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context)
		{
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
		}
	}

	public class CheckBox : Button
	{
		public CheckBox(Context context) : base(context)
		{
			// A Click handler takes the place of this toggle, so a CheckBox with a handler keeps
			// its state when clicked. Android's CheckBox toggles first and then calls the
			// listener.
			DefaultClick = () => Checked = !Checked;
		}

		public bool Checked { get; set; }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context)
		{
		}

		/// <summary>The drawable resource shown, 0 for none.</summary>
		public int ImageResource { get; private set; }

		public void SetImageResource(int resId)
		{
			System.IO.File.ReadAllBytes(Device.ResourceFile(resId));
			ImageResource = resId;
		}

		public void SetImageBitmap(Graphics.Bitmap bm) => ImageResource = 0;
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context)
		{
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context)
		{
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context)
		{
		}
	}

	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public class Toast : Java.Lang.Object
	{
		string _text;

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { _text = text };

		public void Show()
		{
			lock (Device.Toasts)
			{
				Device.Toasts.Add(_text);
			}
			Device.WriteLog("I", "Toast", _text);
		}
	}
}
