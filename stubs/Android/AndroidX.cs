// Stand-in for the AndroidX libraries that Bririfen calls: AppCompat, Fragment, RecyclerView, DrawerLayout and Core.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// This stub ignores the context and asks the simulated thread about the permission,
        /// whereas AndroidX checks it for the process of the given context.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return ActivityThread.CheckPermission(permission);
        }
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        /// <summary>
        /// The resources object and the theme are both ignored in this stub, so theme attributes
        /// are not applied as they are in AndroidX.
        /// </summary>
        public static Drawable GetDrawable(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme)
        {
            return Android.Content.Res.Resources.LoadDrawable(id);
        }
    }
}

namespace AndroidX.Core.Graphics
{
    public enum BlendModeCompat
    {
        SrcIn = 5,
        SrcAtop = 9
    }

    public static class BlendModeColorFilterCompat
    {
        private sealed class BlendModeColorFilter : ColorFilter
        {
            internal BlendModeColorFilter(int color, BlendModeCompat mode)
            {
                Color = color;
                Mode = mode;
            }

            internal int Color { get; }
            internal BlendModeCompat Mode { get; }
        }

        public static ColorFilter CreateBlendModeColorFilterCompat(int color, BlendModeCompat blendModeCompat)
        {
            return new BlendModeColorFilter(color, blendModeCompat);
        }
    }
}

namespace AndroidX.Core.View
{
    public static class GravityCompat
    {
        public const int Start = 8388611;
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        private ICharSequence title;

        public Toolbar(Context context) : base(context)
        {
        }

        public string Title
        {
            get { return title?.ToString(); }
            set { title = value == null ? null : new Android.Text.SpannableString(value); }
        }

        public ICharSequence TitleFormatted
        {
            get { return title; }
            set { title = value; }
        }

        internal int TitleTextColor { get; private set; }
        internal bool UpEnabled { get; set; }
        internal Action NavigationClick { get; set; }

        public void SetTitleTextColor(int color)
        {
            TitleTextColor = color;
        }

        internal override string Describe()
        {
            return null;
        }
    }

    public class AppCompatButton : Button
    {
        public AppCompatButton(Context context) : base(context)
        {
        }
    }

    public class AppCompatSpinner : Spinner
    {
        public AppCompatSpinner(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.AppCompat.Graphics.Drawable
{
    public class DrawerArrowDrawable : Android.Graphics.Drawables.Drawable
    {
        internal DrawerArrowDrawable() : base("drawer arrow")
        {
        }

        public int Color { get; set; }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public interface IDrawerListener
        {
        }

        private readonly List<IDrawerListener> listeners = new List<IDrawerListener>();

        public DrawerLayout(Context context) : base(context)
        {
        }

        internal bool IsOpen { get; private set; }

        // the child that slides in: the one with a start/left gravity
        internal Android.Views.View Drawer => children.FirstOrDefault(c => c.layoutGravity == "start" || c.layoutGravity == "left")
            ?? children.OfType<Google.Android.Material.Navigation.NavigationView>().FirstOrDefault();

        /// <summary>
        /// Listeners are stored but never called in this stub, and IDrawerListener has no members,
        /// unlike AndroidX, which calls onDrawerOpened, onDrawerClosed, onDrawerSlide and
        /// onDrawerStateChanged.
        /// </summary>
        public void AddDrawerListener(IDrawerListener listener)
        {
            listeners.Add(listener);
        }

        /// <summary>
        /// The gravity is ignored and the state flips at once, with no animation, unlike AndroidX,
        /// which animates the drawer whose gravity matches.
        /// </summary>
        public void OpenDrawer(int gravity)
        {
            IsOpen = true;
        }

        public void CloseDrawer(int gravity)
        {
            IsOpen = false;
        }

        public bool IsDrawerOpen(int gravity)
        {
            return IsOpen;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    using AndroidX.AppCompat.Graphics.Drawable;
    using AndroidX.AppCompat.Widget;
    using AndroidX.DrawerLayout.Widget;

    public class ActionBar : Java.Lang.Object
    {
        private readonly Toolbar toolbar;
        private Drawable upIndicator;

        internal ActionBar(Toolbar toolbar)
        {
            this.toolbar = toolbar;
        }

        internal bool ShowTitle { get; private set; } = true;
        internal bool HomeButtonEnabled { get; private set; }

        public string Title
        {
            get { return toolbar.Title; }
            set { toolbar.Title = value; }
        }

        public ICharSequence TitleFormatted
        {
            get { return toolbar.TitleFormatted; }
            set { toolbar.TitleFormatted = value; }
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            toolbar.UpEnabled = showHomeAsUp;
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
            HomeButtonEnabled = enabled;
        }

        public void SetDisplayShowTitleEnabled(bool showTitle)
        {
            ShowTitle = showTitle;
        }

        public void SetHomeAsUpIndicator(Drawable indicator)
        {
            upIndicator = indicator;
        }

        public void SetHomeAsUpIndicator(int resId)
        {
            upIndicator = Android.Content.Res.Resources.LoadDrawable(resId);
        }
    }

    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }
        internal Toolbar SupportToolbar { get; private set; }

        public void SetSupportActionBar(Toolbar toolbar)
        {
            SupportToolbar = toolbar;
            SupportActionBar = toolbar == null ? null : new ActionBar(toolbar);
        }
    }

    public class AlertDialog : Android.App.AlertDialog
    {
        public new class Builder : Android.App.AlertDialog.Builder
        {
            public Builder(Context context) : base(context)
            {
            }
        }

        private AlertDialog(Context context) : base(context)
        {
        }
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        private readonly DrawerLayout drawerLayout;
        private readonly string openDescription;
        private readonly string closeDescription;

        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
            this.drawerLayout = drawerLayout;
            openDescription = activity.Resources.GetString(openDrawerContentDescRes);
            closeDescription = activity.Resources.GetString(closeDrawerContentDescRes);
            toolbar.NavigationClick = Toggle;
        }

        public DrawerArrowDrawable DrawerArrowDrawable { get; } = new DrawerArrowDrawable();

        internal string Description => drawerLayout.IsOpen ? closeDescription : openDescription;

        /// <summary>
        /// Only the arrow's alpha is set here, whereas AndroidX also moves the arrow to the open or
        /// closed position that matches the drawer's state.
        /// </summary>
        public void SyncState()
        {
            DrawerArrowDrawable.Alpha = 255;
        }

        private void Toggle()
        {
            if (drawerLayout.IsOpen)
            {
                drawerLayout.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
            }
            else
            {
                drawerLayout.OpenDrawer(AndroidX.Core.View.GravityCompat.Start);
            }
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity
    {
        public FragmentActivity()
        {
            SupportFragmentManager = new FragmentManager(this);
        }

        public FragmentManager SupportFragmentManager { get; }

        protected internal override void OnPause()
        {
            base.OnPause();
            SupportFragmentManager.DispatchState(Fragment.State.Started);
        }

        protected internal override void OnStop()
        {
            base.OnStop();
            SupportFragmentManager.DispatchState(Fragment.State.ViewCreated);
        }

        protected internal override void OnDestroy()
        {
            base.OnDestroy();
            SupportFragmentManager.DispatchState(Fragment.State.None);
        }

        // a request that a fragment made carries the fragment's index in its upper 16 bits
        protected internal override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            SupportFragmentManager.FindByIndex((requestCode >> 16) - 1)?.OnActivityResult(requestCode & 0xffff, (int)resultCode, data);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
            SupportFragmentManager.FindByIndex((requestCode >> 16) - 1)?.OnRequestPermissionsResult(requestCode & 0xffff, permissions, grantResults);
        }
    }

    public class Fragment : Java.Lang.Object
    {
        internal enum State
        {
            None,
            Created,
            ViewCreated,
            Started,
            Resumed
        }

        internal State state;
        internal int index;
        internal int containerId;
        private bool hasOptionsMenu;

        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public Android.Views.View View { get; internal set; }

        public bool HasOptionsMenu
        {
            get { return hasOptionsMenu; }
            set
            {
                hasOptionsMenu = value;
                Activity?.InvalidateOptionsMenu();
            }
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            ActivityThread.StartActivity(Activity, intent, ((index + 1) << 16) + (requestCode & 0xffff));
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            ActivityThread.RequestPermissions(Activity, permissions, ((index + 1) << 16) + (requestCode & 0xffff));
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager manager;
        private readonly List<(int ContainerViewId, Fragment Fragment)> replacements = new List<(int, Fragment)>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            replacements.Add((containerViewId, fragment));
            return this;
        }

        /// <summary>
        /// This stub always returns 0, whereas AndroidX returns the back stack entry id, or a
        /// negative number when the transaction was not added to the back stack.
        /// </summary>
        public int Commit()
        {
            manager.Enqueue(this);
            return 0;
        }

        internal void Run()
        {
            foreach (var replacement in replacements)
            {
                manager.Replace(replacement.ContainerViewId, replacement.Fragment);
            }
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity host;
        private readonly List<Fragment> added = new List<Fragment>();
        private readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
        private int nextIndex;

        internal FragmentManager(FragmentActivity host)
        {
            this.host = host;
        }

        public IList<Fragment> Fragments => added.ToList();

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Enqueue(FragmentTransaction transaction)
        {
            pending.Add(transaction);
            ActivityThread.Post(ExecPendingActions);
        }

        internal void ExecPendingActions()
        {
            while (pending.Count > 0 && host.state != Activity.State.Destroyed)
            {
                FragmentTransaction transaction = pending[0];
                pending.RemoveAt(0);
                transaction.Run();
            }
        }

        internal Fragment FindByIndex(int index)
        {
            return added.FirstOrDefault(f => f.index == index);
        }

        internal void Replace(int containerViewId, Fragment fragment)
        {
            foreach (Fragment old in added.Where(f => f.containerId == containerViewId).ToList())
            {
                MoveToState(old, Fragment.State.None);
                added.Remove(old);
            }
            fragment.containerId = containerViewId;
            fragment.index = nextIndex++;
            fragment.Activity = host;
            added.Add(fragment);
            MoveToState(fragment, HostState);
            host.InvalidateOptionsMenu();
        }

        private Fragment.State HostState
        {
            get
            {
                switch (host.state)
                {
                    case Activity.State.Created:
                    case Activity.State.Stopped:
                        return Fragment.State.ViewCreated;
                    case Activity.State.Started:
                    case Activity.State.Paused:
                        return Fragment.State.Started;
                    case Activity.State.Resumed:
                        return Fragment.State.Resumed;
                    default:
                        return Fragment.State.None;
                }
            }
        }

        internal void DispatchState(Fragment.State target)
        {
            foreach (Fragment fragment in added.ToList())
            {
                MoveToState(fragment, target);
            }
        }

        // Android's order: create, create view, view created, start, resume; and back down
        private void MoveToState(Fragment f, Fragment.State target)
        {
            while (f.state < target)
            {
                switch (f.state)
                {
                    case Fragment.State.None:
                        f.state = Fragment.State.Created;
                        f.OnCreate(null);
                        break;
                    case Fragment.State.Created:
                        f.state = Fragment.State.ViewCreated;
                        var container = host.FindViewById<ViewGroup>(f.containerId);
                        Android.Views.View view = f.OnCreateView(LayoutInflater.From(host), container, null);
                        if (view != null)
                        {
                            f.View = view;
                            container.AddView(view);
                            f.OnViewCreated(view, null);
                        }
                        break;
                    case Fragment.State.ViewCreated:
                        f.state = Fragment.State.Started;
                        f.OnStart();
                        break;
                    case Fragment.State.Started:
                        f.state = Fragment.State.Resumed;
                        f.OnResume();
                        break;
                }
            }
            while (f.state > target)
            {
                switch (f.state)
                {
                    case Fragment.State.Resumed:
                        f.state = Fragment.State.Started;
                        f.OnPause();
                        break;
                    case Fragment.State.Started:
                        f.state = Fragment.State.ViewCreated;
                        f.OnStop();
                        break;
                    case Fragment.State.ViewCreated:
                        f.state = Fragment.State.Created;
                        f.OnDestroyView();
                        if (f.View != null)
                        {
                            (f.View.parent as ViewGroup)?.RemoveView(f.View);
                            f.View = null;
                        }
                        break;
                    case Fragment.State.Created:
                        f.state = Fragment.State.None;
                        f.OnDestroy();
                        break;
                }
            }
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> observers = new List<RecyclerView>();

            public abstract int ItemCount { get; }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public virtual int GetItemViewType(int position)
            {
                return 0;
            }

            public void NotifyDataSetChanged()
            {
                observers.ForEach(r => r.RequestLayout());
            }

            /// <summary>
            /// The whole list is laid out again with new holders in this stub, whereas AndroidX
            /// rebinds only the item that changed.
            /// </summary>
            public void NotifyItemChanged(int position)
            {
                observers.ForEach(r => r.RequestLayout());
            }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView)
            {
                ItemView = itemView;
            }

            public Android.Views.View ItemView { get; }
            public int LayoutPosition { get; internal set; } = -1;
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView recyclerView;

            public virtual void OnLayoutChildren(Recycler recycler, State state)
            {
            }

            public void AddView(Android.Views.View child)
            {
                recyclerView.AddView(child);
            }

            public void RemoveAllViews()
            {
                recyclerView.RemoveAllViews();
            }
        }

        public sealed class Recycler : Java.Lang.Object
        {
            private readonly RecyclerView recyclerView;

            internal Recycler(RecyclerView recyclerView)
            {
                this.recyclerView = recyclerView;
            }

            // asks the adapter for the item: its view type, a new holder, the binding
            public Android.Views.View GetViewForPosition(int position)
            {
                Adapter adapter = recyclerView.adapter;
                if (position < 0 || position >= adapter.ItemCount)
                {
                    throw new IndexOutOfBoundsException("Inconsistency detected. Invalid item position " + position + "(offset:" + position + ").state:" + adapter.ItemCount);
                }
                // Every call creates and binds a new holder, whereas AndroidX first reuses
                // scrapped or pooled holders.
                ViewHolder holder = adapter.OnCreateViewHolder(recyclerView, adapter.GetItemViewType(position));
                holder.LayoutPosition = position;
                adapter.OnBindViewHolder(holder, position);
                return holder.ItemView;
            }
        }

        public sealed class State : Java.Lang.Object
        {
            internal State(int itemCount)
            {
                ItemCount = itemCount;
            }

            public int ItemCount { get; }
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public abstract class ItemAnimator : Java.Lang.Object
        {
        }

        private sealed class DefaultItemAnimator : SimpleItemAnimator
        {
        }

        private Adapter adapter;
        private LayoutManager layoutManager;
        private readonly ItemAnimator itemAnimator = new DefaultItemAnimator();
        private bool layoutRequested;

        public RecyclerView(Context context) : base(context)
        {
        }

        public void SetAdapter(Adapter adapter)
        {
            this.adapter?.observers.Remove(this);
            this.adapter = adapter;
            adapter?.observers.Add(this);
            RequestLayout();
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            layoutManager = layout;
            layout.recyclerView = this;
            RequestLayout();
        }

        public ItemAnimator GetItemAnimator()
        {
            return itemAnimator;
        }

        // the list is laid out on the next pass of the UI thread, as on Android
        private void RequestLayout()
        {
            if (layoutRequested)
            {
                return;
            }
            layoutRequested = true;
            ActivityThread.Post(() =>
            {
                layoutRequested = false;
                if (adapter != null && layoutManager != null)
                {
                    layoutManager.OnLayoutChildren(new Recycler(this), new State(adapter.ItemCount));
                }
            });
        }
    }

    public abstract class SimpleItemAnimator : RecyclerView.ItemAnimator
    {
        public bool SupportsChangeAnimations { get; set; } = true;
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        /// <summary>
        /// The context is ignored in this stub.
        /// </summary>
        public LinearLayoutManager(Context context)
        {
        }

        /// <summary>
        /// Every item is bound and added here, not only the items that fit in the visible area as
        /// in AndroidX.
        /// </summary>
        public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state)
        {
            RemoveAllViews();
            for (int i = 0; i < state.ItemCount; i++)
            {
                AddView(recycler.GetViewForPosition(i));
            }
        }
    }
}
