// Stand-in for Google.Android.Material: the drawer's navigation view and the bottom navigation view.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.Navigation
{
    public class NavigationView : FrameLayout
    {
        public interface IOnNavigationItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem menuItem);
        }

        internal readonly List<View> headers = new List<View>();
        private readonly global::Android.Views.Menu menu;
        private IOnNavigationItemSelectedListener listener;

        public NavigationView(Context context) : base(context)
        {
            menu = new global::Android.Views.Menu(context);
        }

        public IMenu Menu => menu;
        internal global::Android.Views.Menu Items => menu;
        public ColorStateList ItemIconTintList { get; set; }
        public Drawable ItemBackground { get; set; }

        public View GetHeaderView(int index)
        {
            return headers[index];
        }

        /// <summary>
        /// Every child added through AddView counts as a header here, whereas Material keeps
        /// headers added by AddHeaderView or InflateHeaderView apart from other children.
        /// </summary>
        public override void AddView(View child)
        {
            base.AddView(child);
            if (!headers.Contains(child))
            {
                headers.Add(child);
            }
        }

        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener)
        {
            this.listener = listener;
        }

        public void SetCheckedItem(int id)
        {
            menu.Check(id);
        }

        internal void Select(IMenuItem item)
        {
            // The listener's return value is ignored and the item is never checked, whereas
            // Material checks a checkable item when the listener returns true.
            listener?.OnNavigationItemSelected(item);
        }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    public class BottomNavigationView : FrameLayout
    {
        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(IMenuItem item)
            {
                Item = item;
            }

            public IMenuItem Item { get; }
        }

        private readonly global::Android.Views.Menu menu;

        public BottomNavigationView(Context context) : base(context)
        {
            menu = new global::Android.Views.Menu(context);
        }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public IMenu Menu => menu;
        internal global::Android.Views.Menu Items => menu;
        public ColorStateList ItemIconTintList { get; set; }

        internal void Select(global::Android.Views.MenuItem item)
        {
            menu.Check(item.ItemId);
            NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(item));
        }

        internal override string Describe()
        {
            var items = menu.Items.ToList();
            bool anyChecked = items.Any(i => i.Checked);
            return "tabs: " + string.Join(" | ", items.Select((i, n) => (i.Checked || (!anyChecked && n == 0) ? "* " : string.Empty) + i.Title));
        }
    }
}
