// Stand-in for Android.App: the application, activities with their lifecycle, dialogs and the [Activity]/[Application] attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        public static Context Context => ActivityThread.Application;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : ContextWrapper
    {
        internal enum State
        {
            Initialized,
            Created,
            Started,
            Resumed,
            Paused,
            Stopped,
            Destroyed
        }

        internal State state;
        internal bool finishing;
        internal Activity caller;
        internal int requestCode = -1;
        internal readonly List<Dialog> dialogs = new List<Dialog>();
        internal readonly List<Action> pendingResults = new List<Action>();
        internal Menu optionsMenu;

        public Activity()
        {
            Window = new Window(this);
        }

        public Intent Intent { get; set; }
        public Window Window { get; }
        public View CurrentFocus => Window.Focus;
        internal ActivityAttribute Attribute => (ActivityAttribute)System.Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));

        public void SetContentView(int layoutResID)
        {
            Window.SetContent(LayoutInflater.From(this).Inflate(layoutResID, null, false));
        }

        public T FindViewById<T>(int id) where T : View
        {
            return Window.Decor.FindViewById<T>(id);
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnRestart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
        }

        public void InvalidateOptionsMenu()
        {
            optionsMenu = null;
        }

        public void Finish()
        {
            ActivityThread.Finish(this);
        }

        /// <summary>
        /// MoveTaskToBack here ignores nonRoot and always returns true, whereas Android returns
        /// false when the task was not moved, as for a non-root activity called with nonRoot false.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            ActivityThread.MoveTaskToBack();
            return true;
        }

        public void RunOnUiThread(Action action)
        {
            if (ActivityThread.IsUiThread)
            {
                action();
            }
            else
            {
                ActivityThread.Post(action);
            }
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            ActivityThread.StartActivity(this, intent, requestCode);
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            ActivityThread.RequestPermissions(this, permissions, requestCode);
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal Activity owner;

        internal Dialog(Context context)
        {
            owner = context as Activity;
        }

        internal bool Cancelable { get; set; } = true;
        internal IDialogInterfaceOnCancelListener CancelListener { get; set; }
        internal bool Showing => owner != null && owner.dialogs.Contains(this);

        public void Show()
        {
            if (owner == null || owner.state == Activity.State.Destroyed)
            {
                // Android throws WindowManager.BadTokenException here; this stub throws
                // InvalidOperationException with that exception's name only in its message, so a
                // catch for BadTokenException will not see it.
                throw new InvalidOperationException("BadTokenException: Unable to add window -- token is not valid; is your activity running?");
            }
            if (!Showing)
            {
                owner.dialogs.Add(this);
            }
        }

        public void Dismiss()
        {
            owner?.dialogs.Remove(this);
        }

        public void Cancel()
        {
            if (Showing)
            {
                Dismiss();
                CancelListener?.OnCancel(this);
            }
        }
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[-1] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[-2] = (text, handler);
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[-3] = (text, handler);
                return this;
            }

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, IDialogInterfaceOnClickListener listener)
            {
                dialog.Items = items;
                dialog.CheckedItem = checkedItem;
                dialog.itemListener = listener;
                return this;
            }

            public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener onCancelListener)
            {
                dialog.CancelListener = onCancelListener;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                view.window = dialog.window;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            /// <summary>
            /// Each call to Create or Show returns the one AlertDialog this builder made in its
            /// constructor, and setters called afterwards still change that dialog, whereas
            /// Android's builder makes a new dialog on each Create.
            /// </summary>
            public AlertDialog Create()
            {
                return dialog;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }

        internal readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
        internal readonly Window window;
        private IDialogInterfaceOnClickListener itemListener;

        internal AlertDialog(Context context) : base(context)
        {
            window = new Window(context);
        }

        internal string Title { get; private set; }
        internal string Message { get; private set; }
        internal string[] Items { get; private set; }
        internal int CheckedItem { get; private set; }
        internal View View { get; private set; }

        // the user presses a button (it closes the dialog after its handler) or picks an item
        internal bool Answer(string text)
        {
            foreach (var button in buttons.OrderBy(b => b.Key))
            {
                if (string.Equals(button.Value.Text, text, StringComparison.OrdinalIgnoreCase))
                {
                    button.Value.Handler?.Invoke(this, new DialogClickEventArgs(button.Key));
                    Dismiss();
                    return true;
                }
            }
            int index = Items == null ? -1 : Array.FindIndex(Items, i => string.Equals(i, text, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                CheckedItem = index;
                itemListener?.OnClick(this, index);
                return true;
            }
            return false;
        }

        internal IEnumerable<string> Describe()
        {
            yield return "-- dialog: " + Title;
            if (!string.IsNullOrEmpty(Message))
            {
                yield return "   " + Screen.Quote(Message);
            }
            if (Items != null)
            {
                yield return "   " + string.Join(" | ", Items.Select((item, i) => (i == CheckedItem ? "(o) " : "( ) ") + item));
            }
            if (View != null)
            {
                foreach (string line in Screen.Describe(View, "   "))
                {
                    yield return line;
                }
            }
            if (buttons.Count > 0)
            {
                yield return "   " + string.Join(" ", buttons.OrderBy(b => b.Key).Select(b => "[" + b.Value.Text + "]"));
            }
        }
    }
}
