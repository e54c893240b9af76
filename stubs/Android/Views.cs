// Stand-in for Android.Views: views keep their state and listeners, layouts are inflated from the app's own layout files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Java.Lang;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Center = 17
    }

    [Flags]
    public enum WindowManagerFlags
    {
        DrawsSystemBarBackgrounds = int.MinValue
    }

    public enum ShowAsAction
    {
        Never = 0,
        IfRoom = 1,
        Always = 2
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        internal ViewGroup parent;
        internal Window window;
        internal string layoutGravity;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public float Alpha { get; set; } = 1f;
        public float TranslationZ { get; set; }
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool VerticalScrollBarEnabled { get; set; } = true;
        public bool NestedScrollingEnabled { get; set; } = true;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Drawable Background { get; set; }

        public event EventHandler Click;

        internal bool IsClickable => Click != null;

        public IBinder WindowToken => RootWindow?.Token;

        internal Window RootWindow
        {
            get
            {
                View view = this;
                while (view.parent != null)
                {
                    view = view.parent;
                }
                return view.window;
            }
        }

        internal bool IsShown
        {
            get
            {
                for (View view = this; view != null; view = view.parent)
                {
                    if (view.Visibility != ViewStates.Visible)
                    {
                        return false;
                    }
                }
                return RootWindow != null;
            }
        }

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public void SetBackgroundResource(int resid)
        {
            Background = Resources.LoadDrawable(resid);
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding = new[] { left, top, right, bottom };
        }

        internal int[] Padding { get; private set; }

        public void SetMinimumHeight(int minHeight)
        {
            MinimumHeight = minHeight;
        }

        internal int MinimumHeight { get; private set; }

        public void ScrollTo(int x, int y)
        {
            // Only the vertical offset is kept and x is ignored, whereas Android's scrollTo sets
            // both scroll offsets.
            ScrollY = y;
        }

        internal int ScrollY { get; private set; }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public View FindViewById(int id)
        {
            return id == NoId ? null : FindViewTraversal(id);
        }

        internal virtual View FindViewTraversal(int id)
        {
            return Id == id ? this : null;
        }

        internal bool PerformClick()
        {
            // Android's performClick calls the click listener whatever the enabled state, and
            // returns true only when a listener ran. This stub instead refuses a disabled view
            // with false. For an enabled view it returns true even when no Click handler is
            // attached.
            if (!Enabled)
            {
                return false;
            }
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // one line for the screen, or null when the view shows nothing of its own
        internal virtual string Describe()
        {
            return IsClickable ? "(tap)" : null;
        }
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
        }

        internal readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        /// <summary>
        /// An index outside the children throws ArgumentOutOfRangeException here, where Android's
        /// getChildAt returns null.
        /// </summary>
        public View GetChildAt(int index)
        {
            return children[index];
        }

        public virtual void AddView(View child)
        {
            // A child that already has a parent is moved here without complaint, whereas Android
            // throws IllegalStateException and requires removeView on the old parent first.
            child.parent?.RemoveView(child);
            children.Add(child);
            child.parent = this;
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (View child in children.ToList())
            {
                RemoveView(child);
            }
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
            {
                return this;
            }
            foreach (View child in children)
            {
                View found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Window : Java.Lang.Object
    {
        private sealed class WindowToken : Java.Lang.Object, IBinder
        {
        }

        internal Window(Context context)
        {
            Decor = new ViewGroup(context) { window = this };
        }

        internal ViewGroup Decor { get; }
        internal IBinder Token { get; } = new WindowToken();
        internal View Focus { get; set; }
        internal WindowManagerFlags Flags { get; private set; }
        internal Color StatusBarColor { get; private set; }
        internal Color NavigationBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void SetStatusBarColor(Color color)
        {
            StatusBarColor = color;
        }

        public void SetNavigationBarColor(Color color)
        {
            NavigationBarColor = color;
        }

        internal void SetContent(View view)
        {
            Decor.RemoveAllViews();
            Decor.AddView(view);
            Focus = null;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        View ActionView { get; }
        IMenuItem SetIcon(Drawable icon);
        IMenuItem SetActionView(int resId);
        IMenuItem SetShowAsAction(ShowAsAction actionEnum);
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, ICharSequence title);
        void Clear();
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        void SetGroupCheckable(int group, bool checkable, bool exclusive);
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        private readonly Context context;

        internal MenuItem(Context context, int groupId, int itemId, int order, ICharSequence title)
        {
            this.context = context;
            GroupId = groupId;
            ItemId = itemId;
            Order = order;
            Title = title?.ToString() ?? string.Empty;
        }

        public int ItemId { get; }
        public View ActionView { get; private set; }
        internal int GroupId { get; }
        internal int Order { get; }
        internal string Title { get; }
        internal Drawable Icon { get; private set; }
        internal ShowAsAction ShowAsAction { get; private set; }
        internal bool Checkable { get; set; }
        internal bool Checked { get; set; }

        public IMenuItem SetIcon(Drawable icon)
        {
            Icon = icon;
            return this;
        }

        public IMenuItem SetActionView(int resId)
        {
            ActionView = LayoutInflater.From(context).Inflate(resId, null, false);
            return this;
        }

        public IMenuItem SetShowAsAction(ShowAsAction actionEnum)
        {
            ShowAsAction = actionEnum;
            return this;
        }

        internal string Describe()
        {
            string badge = ActionView == null ? null : string.Join(" ", Screen.Texts(ActionView));
            return (Checked ? "* " : "  ") + Title + (string.IsNullOrWhiteSpace(badge) ? string.Empty : "  (" + badge.Trim() + ")");
        }
    }

    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        private readonly Context context;
        private readonly List<MenuItem> items = new List<MenuItem>();

        internal Menu(Context context)
        {
            this.context = context;
        }

        internal IEnumerable<MenuItem> Items => items.OrderBy(i => i.Order);

        public IMenuItem Add(int groupId, int itemId, int order, ICharSequence title)
        {
            var item = new MenuItem(context, groupId, itemId, order, title);
            items.Add(item);
            return item;
        }

        public void Clear()
        {
            items.Clear();
        }

        public IMenuItem FindItem(int id)
        {
            return items.FirstOrDefault(i => i.ItemId == id);
        }

        public IMenuItem GetItem(int index)
        {
            return Items.ElementAt(index);
        }

        /// <summary>
        /// The exclusive argument is ignored here, while Android uses it to decide whether the
        /// group's items behave as radio buttons.
        /// </summary>
        public void SetGroupCheckable(int group, bool checkable, bool exclusive)
        {
            foreach (MenuItem item in items.Where(i => i.GroupId == group))
            {
                item.Checkable = checkable;
            }
        }

        internal void Check(int itemId)
        {
            foreach (MenuItem item in items)
            {
                item.Checked = item.ItemId == itemId;
            }
        }

        internal MenuItem Find(string title)
        {
            return items.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly string[] PlainNamespaces = { "Android.Widget", "Android.Views", "Android.Webkit" };
        private readonly Context context;

        private LayoutInflater(Context context)
        {
            this.context = context;
        }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            string path = Resources.LayoutFile(resource);
            XElement element = XDocument.Load(path).Root;
            View view = Create(element);
            // A root passed with attachToRoot false is ignored here, whereas Android uses it to
            // build the inflated view's layout parameters.
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private View Create(XElement element)
        {
            string tag = element.Name.LocalName;
            // Android lets an include tag override only the id, visibility and layout attributes
            // of the included layout. Here ApplyAttributes also takes text, hint, enabled and
            // checked from the include tag.
            if (tag == "include")
            {
                View included = Inflate(Resources.IdOf(element.Attribute("layout").Value), null, false);
                ApplyAttributes(included, element);
                return included;
            }
            var view = (View)Activator.CreateInstance(ViewType(tag), context);
            ApplyAttributes(view, element);
            string header = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "headerLayout")?.Value;
            if (header != null && view is Google.Android.Material.Navigation.NavigationView navigationView)
            {
                navigationView.AddView(Inflate(Resources.IdOf(header), null, false));
            }
            if (view is ViewGroup group)
            {
                foreach (XElement child in element.Elements())
                {
                    group.AddView(Create(child));
                }
            }
            return view;
        }

        private void ApplyAttributes(View view, XElement element)
        {
            string id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = Resources.IdOf(id);
            }
            view.layoutGravity = (string)element.Attribute(AndroidNs + "layout_gravity") ?? view.layoutGravity;
            switch ((string)element.Attribute(AndroidNs + "visibility"))
            {
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
            }
            if ((string)element.Attribute(AndroidNs + "enabled") == "false")
            {
                view.Enabled = false;
            }
            if (view is Android.Widget.TextView textView)
            {
                string text = (string)element.Attribute(AndroidNs + "text");
                if (text != null)
                {
                    textView.Text = Resources.ResolveString(text);
                }
                string hint = (string)element.Attribute(AndroidNs + "hint");
                if (hint != null)
                {
                    textView.Hint = Resources.ResolveString(hint);
                }
            }
            if (view is Android.Widget.CompoundButton button && (string)element.Attribute(AndroidNs + "checked") == "true")
            {
                button.Checked = true;
            }
        }

        private Type ViewType(string tag)
        {
            Type[] types = typeof(View).Assembly.GetExportedTypes();
            Type type;
            if (!tag.Contains("."))
            {
                if (context is AndroidX.AppCompat.App.AppCompatActivity && (tag == "Button" || tag == "Spinner"))
                {
                    // the AppCompat inflater puts its own widgets in place of these
                    tag = "AndroidX.AppCompat.Widget.AppCompat" + tag;
                }
                else
                {
                    type = PlainNamespaces.Select(ns => types.FirstOrDefault(t => t.FullName == ns + "." + tag)).FirstOrDefault(t => t != null);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            string name = tag.StartsWith("com.", StringComparison.Ordinal) ? tag.Substring(4) : tag;
            type = types.Concat(ActivityThread.AppAssembly.GetExportedTypes())
                .FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase) && typeof(View).IsAssignableFrom(t));
            if (type == null)
            {
                // Android reports a tag it cannot inflate with android.view.InflateException. This
                // stub throws InvalidOperationException, so a handler for InflateException does
                // not catch it.
                throw new InvalidOperationException("Binary XML file: Error inflating class " + tag);
            }
            return type;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            return windowToken != null;
        }
    }
}
