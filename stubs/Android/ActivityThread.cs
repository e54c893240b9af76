// Stand-in for Android's main thread and activity manager: the UI looper, the activity stack, other apps and permission prompts, and the user's input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.BottomNavigation;
using Google.Android.Material.Navigation;

namespace Android.App
{
    public static class ActivityThread
    {
        private sealed class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                ActivityThread.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                Invoke(() =>
                {
                    d(state);
                    return true;
                });
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        // an activity of another app in front of ours: browser, mail, store, settings, documents, file picker, share sheet
        internal sealed class OtherApp
        {
            internal Intent Intent;
            internal Activity Caller;
            internal int RequestCode;
            internal Action<string> Picked;
        }

        internal sealed class PermissionPrompt
        {
            internal Activity Activity;
            internal string[] Permissions;
            internal List<string> Asked;
            internal int RequestCode;
        }

        /// <summary>
        /// Only these four count as dangerous in this stub, and every other permission the manifest
        /// declares is granted at once; on Android many more need a runtime grant, such as camera
        /// or contacts.
        /// </summary>
        private static readonly string[] DangerousPermissions =
        {
            Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation,
            Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage
        };

        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly List<Activity> stack = new List<Activity>();
        private static HashSet<string> granted;
        private static readonly List<string> toasts = new List<string>();
        private static Thread uiThread;
        private static volatile bool busy;

        public static Assembly AppAssembly { get; private set; }
        public static Exception Crash { get; private set; }
        internal static string AppDirectory { get; private set; }
        internal static Type AppResourceType { get; private set; }
        internal static Application Application { get; private set; }
        internal static OtherApp Other { get; private set; }
        internal static PermissionPrompt Prompt { get; private set; }
        internal static bool InBackground { get; private set; }
        internal static bool IsUiThread => Thread.CurrentThread == uiThread;
        internal static Activity Top => stack.LastOrDefault(a => !a.finishing);

        // creates the [Application] class of the app and launches its main launcher activity on the UI thread
        public static void Start(Assembly app)
        {
            if (uiThread != null)
            {
                throw new InvalidOperationException("The app is already running");
            }
            AppAssembly = app;
            AppDirectory = Path.GetDirectoryName(app.Location);
            Type applicationType = app.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            AppResourceType = app.GetTypes().Where(t => t.Name == "Resource" && t.GetNestedType("Id") != null)
                .OrderBy(t => t.Namespace == applicationType.Namespace ? 0 : 1).First();
            uiThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            uiThread.Start();
            Invoke(() =>
            {
                Application = (Application)Activator.CreateInstance(applicationType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
                Application.OnCreate();
                Launch(null, new Intent(Application, MainLauncher), -1);
                return true;
            });
        }

        // the user closes every screen of the app and opens it again from the launcher (the process, and so its statics, stay)
        public static void Relaunch()
        {
            Invoke(() =>
            {
                Other = null;
                Prompt = null;
                InBackground = false;
                stack.AsEnumerable().Reverse().ToList().ForEach(a =>
                {
                    a.finishing = true;
                    Destroy(a);
                });
                TakeToasts();
                AndroidHUD.AndHUD.Shared.TakeTexts(true);
                Launch(null, new Intent(Application, MainLauncher), -1);
                return true;
            });
        }

        private static Type MainLauncher => AppAssembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                busy = true;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Crash = ex;
                    queue.CompleteAdding();
                }
                finally
                {
                    busy = false;
                }
            }
        }

        internal static void Post(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // the process has crashed: nothing runs any more
            }
        }

        // runs the function on the UI thread and waits for it (or for the crash it causes)
        public static T Invoke<T>(Func<T> func)
        {
            if (IsUiThread)
            {
                return func();
            }
            T result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                while (!done.Wait(50) && Crash == null)
                {
                }
            }
            return result;
        }

        // true once the UI thread and the thread pool have had nothing to do for the quiet time
        public static bool WaitForIdle(TimeSpan quiet, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            DateTime? quietSince = null;
            while (DateTime.UtcNow < end && Crash == null)
            {
                if (queue.Count == 0 && !busy && ThreadPool.PendingWorkItemCount == 0)
                {
                    quietSince = quietSince ?? DateTime.UtcNow;
                    if (DateTime.UtcNow - quietSince >= quiet)
                    {
                        return true;
                    }
                }
                else
                {
                    quietSince = null;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        #region Activity manager

        internal static void StartActivity(Activity from, Intent intent, int requestCode)
        {
            Post(() => Launch(from ?? Top, intent, requestCode));
        }

        private static void Launch(Activity from, Intent intent, int requestCode)
        {
            if (intent.Component == null)
            {
                OpenOtherApp(new OtherApp { Intent = intent, Caller = from, RequestCode = requestCode });
                return;
            }
            Activity previous = Top;
            if (previous != null && previous.state == Activity.State.Resumed)
            {
                Perform(previous, Activity.State.Paused);
            }
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            activity.caller = requestCode >= 0 ? from : null;
            activity.requestCode = requestCode;
            stack.Add(activity);
            InBackground = false;
            Perform(activity, Activity.State.Created);
            if (!activity.finishing)
            {
                Perform(activity, Activity.State.Resumed);
            }
            if (previous != null && previous.state != Activity.State.Destroyed)
            {
                Perform(previous, Activity.State.Stopped);
                if (previous.Attribute?.NoHistory == true)
                {
                    previous.finishing = true;
                    Destroy(previous);
                }
            }
            if (activity.finishing)
            {
                Complete(activity);
            }
        }

        internal static void Finish(Activity activity)
        {
            activity.finishing = true;
            Post(() => Complete(activity));
        }

        private static void Complete(Activity activity)
        {
            if (!stack.Contains(activity))
            {
                return;
            }
            bool wasOnTop = activity == stack.Last();
            if (activity.state == Activity.State.Resumed)
            {
                Perform(activity, Activity.State.Paused);
            }
            Activity next = Top;
            if (wasOnTop && next != null && next != activity && Other == null && !InBackground)
            {
                if (activity.caller == next)
                {
                    // The caller always gets Result.Canceled with no data in this stub, whereas
                    // Android delivers the result code and data the finishing activity set with
                    // SetResult.
                    next.pendingResults.Add(() => next.OnActivityResult(activity.requestCode, Result.Canceled, null));
                }
                Perform(next, Activity.State.Resumed);
            }
            Destroy(activity);
        }

        private static void Destroy(Activity activity)
        {
            if (activity.state != Activity.State.Initialized)
            {
                Perform(activity, Activity.State.Destroyed);
            }
            activity.dialogs.Clear();
            stack.Remove(activity);
        }

        internal static void MoveTaskToBack()
        {
            Activity top = Top;
            if (top != null && top.state != Activity.State.Stopped)
            {
                Perform(top, Activity.State.Stopped);
            }
            InBackground = true;
        }

        // steps through Android's lifecycle callbacks from the activity's state to the target state
        private static void Perform(Activity a, Activity.State target)
        {
            while (a.state != target)
            {
                switch (a.state)
                {
                    case Activity.State.Initialized:
                        a.state = Activity.State.Created;
                        // OnCreate always gets a null bundle in this stub, whereas Android passes
                        // the saved state when it recreates an activity.
                        a.OnCreate(null);
                        break;
                    case Activity.State.Created:
                        if (target == Activity.State.Destroyed)
                        {
                            a.state = Activity.State.Destroyed;
                            a.OnDestroy();
                            break;
                        }
                        a.state = Activity.State.Started;
                        a.OnStart();
                        AfterStart(a);
                        break;
                    case Activity.State.Started:
                    case Activity.State.Paused:
                        if (target == Activity.State.Resumed)
                        {
                            a.state = Activity.State.Resumed;
                            List<Action> results = a.pendingResults.ToList();
                            a.pendingResults.Clear();
                            results.ForEach(r => r());
                            a.OnResume();
                            AfterResume(a);
                        }
                        else
                        {
                            a.state = Activity.State.Stopped;
                            a.OnStop();
                        }
                        break;
                    case Activity.State.Resumed:
                        a.state = Activity.State.Paused;
                        a.OnPause();
                        break;
                    case Activity.State.Stopped:
                        if (target == Activity.State.Destroyed)
                        {
                            a.state = Activity.State.Destroyed;
                            a.OnDestroy();
                            break;
                        }
                        a.state = Activity.State.Started;
                        a.OnRestart();
                        a.OnStart();
                        AfterStart(a);
                        break;
                    case Activity.State.Destroyed:
                        return;
                }
            }
        }

        private static void AfterStart(Activity a)
        {
            if (a is FragmentActivity fragmentActivity)
            {
                fragmentActivity.SupportFragmentManager.ExecPendingActions();
                fragmentActivity.SupportFragmentManager.DispatchState(Fragment.State.Started);
            }
        }

        private static void AfterResume(Activity a)
        {
            if (a is FragmentActivity fragmentActivity)
            {
                fragmentActivity.SupportFragmentManager.DispatchState(Fragment.State.Resumed);
            }
            a.InvalidateOptionsMenu();
            if (a.Window.Focus == null)
            {
                // the window gives the focus to its first field that takes it in touch mode
                a.Window.Focus = Screen.Views(a.Window.Decor).OfType<EditText>().FirstOrDefault(e => e.IsShown);
            }
        }

        private static void OpenOtherApp(OtherApp other)
        {
            Activity top = Top;
            if (top != null && top.state == Activity.State.Resumed)
            {
                Perform(top, Activity.State.Paused);
                Perform(top, Activity.State.Stopped);
            }
            Other = other;
        }

        private static void CloseOtherApp(Result result, Intent data, string picked)
        {
            OtherApp other = Other;
            Other = null;
            Activity top = Top;
            if (top != null && other.RequestCode >= 0 && other.Caller == top)
            {
                top.pendingResults.Add(() => top.OnActivityResult(other.RequestCode, result, data));
            }
            if (top != null && !InBackground)
            {
                Perform(top, Activity.State.Resumed);
            }
            other.Picked?.Invoke(picked);
        }

        internal static void OpenPicker(Intent intent, Action<string> picked)
        {
            Post(() => OpenOtherApp(new OtherApp { Intent = intent, Caller = Top, RequestCode = -1, Picked = picked }));
        }

        // the permissions the user granted stay granted, as on a phone: they are kept in the phone's storage
        private static string GrantsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".granted-permissions");

        internal static Permission CheckPermission(string permission)
        {
            // Grants are kept in one file in the user's home folder, shared by every app run
            // through this stub; Android keeps grants per app package and drops them when the app
            // is uninstalled.
            granted = granted ?? new HashSet<string>(File.Exists(GrantsFile) ? File.ReadAllLines(GrantsFile) : new string[0]);
            bool declared = AppManifest.Permissions.Contains(permission);
            return declared && (granted.Contains(permission) || !DangerousPermissions.Contains(permission)) ? Permission.Granted : Permission.Denied;
        }

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Post(() =>
            {
                List<string> asked = permissions.Where(p => CheckPermission(p) == Permission.Denied && AppManifest.Permissions.Contains(p)).ToList();
                if (asked.Count == 0)
                {
                    activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(CheckPermission).ToArray());
                    return;
                }
                if (activity.state == Activity.State.Resumed)
                {
                    Perform(activity, Activity.State.Paused);
                }
                Prompt = new PermissionPrompt { Activity = activity, Permissions = permissions, Asked = asked, RequestCode = requestCode };
            });
        }

        internal static void ShowToast(string text)
        {
            lock (toasts)
            {
                toasts.Add(text);
            }
        }

        internal static List<string> TakeToasts(bool take = true)
        {
            lock (toasts)
            {
                List<string> shown = toasts.ToList();
                if (take)
                {
                    toasts.Clear();
                }
                return shown;
            }
        }

        #endregion

        #region The user

        // take: what was shown only for a while (toasts, HUD texts) counts as seen and is not described again
        public static string DescribeScreen(bool take = true)
        {
            return Invoke(() => Android.Views.Screen.Render(take));
        }

        // each action returns null when done, or what stood in the user's way
        public static string Tap(string target)
        {
            return Invoke(() => Blocked() ?? Android.Views.Screen.Tap(Top, target));
        }

        public static string Type(string id, string text)
        {
            return Invoke(() =>
            {
                if (Blocked() != null)
                {
                    return Blocked();
                }
                var edit = Android.Views.Screen.FindById(Top, id) as EditText;
                if (edit == null)
                {
                    return "no text field '" + id + "' on the screen";
                }
                edit.RootWindow.Focus = edit;
                Android.Views.Screen.TypeInto(edit, text);
                return null;
            });
        }

        public static string Select(string id, int index)
        {
            return Invoke(() =>
            {
                var spinner = Blocked() == null ? Android.Views.Screen.FindById(Top, id) as Spinner : null;
                if (spinner == null || spinner.Adapter == null || index < 0 || index >= spinner.Adapter.Count)
                {
                    return Blocked() ?? "no spinner '" + id + "' with an entry " + index;
                }
                spinner.SetSelection(index);
                return null;
            });
        }

        public static string Check(string id, bool on)
        {
            return Invoke(() =>
            {
                var button = Blocked() == null ? Android.Views.Screen.FindById(Top, id) as CompoundButton : null;
                if (button == null || !button.Enabled)
                {
                    return Blocked() ?? "no switch '" + id + "' to flip";
                }
                button.Checked = on;
                return null;
            });
        }

        public static string Menu(string title)
        {
            return Invoke(() =>
            {
                if (Blocked() != null)
                {
                    return Blocked();
                }
                Activity top = Top;
                Android.Views.MenuItem item = Android.Views.Screen.OptionsMenu(top)?.Find(title);
                if (item != null)
                {
                    SelectOptionsItem(top, item);
                    return null;
                }
                foreach (View view in Android.Views.Screen.Views(top.Window.Decor))
                {
                    if (view is NavigationView navigationView && (item = navigationView.Items.Find(title)) != null)
                    {
                        navigationView.Select(item);
                        return null;
                    }
                    if (view is BottomNavigationView bottomNavigationView && view.IsShown && (item = bottomNavigationView.Items.Find(title)) != null)
                    {
                        bottomNavigationView.Select(item);
                        return null;
                    }
                }
                return "no menu item '" + title + "'";
            });
        }

        internal static void SelectOptionsItem(Activity activity, IMenuItem item)
        {
            if (!activity.OnOptionsItemSelected(item) && activity is FragmentActivity fragmentActivity)
            {
                fragmentActivity.SupportFragmentManager.Fragments.Any(f => f.HasOptionsMenu && f.OnOptionsItemSelected(item));
            }
        }

        public static string Dialog(string text)
        {
            return Invoke(() =>
            {
                var dialog = Top?.dialogs.LastOrDefault() as AlertDialog;
                if (dialog == null || Prompt != null || Other != null)
                {
                    return "no dialog is open";
                }
                return dialog.Answer(text) ? null : "the dialog has no button or item '" + text + "'";
            });
        }

        public static string DialogType(string text)
        {
            return Invoke(() =>
            {
                var dialog = Top?.dialogs.LastOrDefault() as AlertDialog;
                EditText edit = dialog?.View == null ? null : Android.Views.Screen.Views(dialog.View).OfType<EditText>().FirstOrDefault();
                if (edit == null)
                {
                    return "no dialog with a text field is open";
                }
                dialog.window.Focus = edit;
                Android.Views.Screen.TypeInto(edit, text);
                return null;
            });
        }

        public static string Back()
        {
            return Invoke(() =>
            {
                if (Prompt != null)
                {
                    AnswerPrompt(false);
                    return null;
                }
                if (Other != null)
                {
                    CloseOtherApp(Result.Canceled, null, null);
                    return null;
                }
                Activity top = Top;
                if (top == null || InBackground)
                {
                    return "the app is not on the screen";
                }
                if (top.dialogs.Count > 0)
                {
                    Dialog dialog = top.dialogs.Last();
                    if (!dialog.Cancelable)
                    {
                        return "the dialog can't be cancelled";
                    }
                    dialog.Cancel();
                    return null;
                }
                if (AndroidHUD.AndHUD.Shared.Showing)
                {
                    return "the progress HUD can't be cancelled";
                }
                top.OnBackPressed();
                return null;
            });
        }

        public static string Up()
        {
            return Invoke(() =>
            {
                string blocked = Blocked();
                var toolbar = (Top as AppCompatActivity)?.SupportToolbar;
                if (blocked != null || toolbar == null)
                {
                    return blocked ?? "this screen has no toolbar";
                }
                if (toolbar.NavigationClick != null)
                {
                    toolbar.NavigationClick();
                    return null;
                }
                if (!toolbar.UpEnabled)
                {
                    return "the toolbar has no up arrow";
                }
                SelectOptionsItem(Top, new Android.Views.MenuItem(Top, 0, Android.Resource.Id.Home, 0, null));
                return null;
            });
        }

        public static string Allow()
        {
            return Invoke(() => Prompt == null ? "no permission is asked for" : AnswerPrompt(true));
        }

        public static string Deny()
        {
            return Invoke(() => Prompt == null ? "no permission is asked for" : AnswerPrompt(false));
        }

        private static string AnswerPrompt(bool allow)
        {
            PermissionPrompt prompt = Prompt;
            Prompt = null;
            if (allow)
            {
                prompt.Asked.ForEach(p => granted.Add(p));
                File.WriteAllLines(GrantsFile, granted);
            }
            Permission[] results = prompt.Permissions.Select(CheckPermission).ToArray();
            Activity activity = prompt.Activity;
            activity.pendingResults.Add(() => activity.OnRequestPermissionsResult(prompt.RequestCode, prompt.Permissions, results));
            if (activity == Top && Other == null && !InBackground)
            {
                Perform(activity, Activity.State.Resumed);
            }
            return null;
        }

        // answers a file picker (the file must exist) or a "create document" request (the file is created)
        public static string Pick(string path)
        {
            return Invoke(() =>
            {
                string fullPath = Path.GetFullPath(path);
                if (Other?.Picked != null)
                {
                    if (!File.Exists(fullPath))
                    {
                        return "no file " + fullPath;
                    }
                    // the picker offers only files of the content types it was asked for
                    string type = Path.GetExtension(fullPath).ToLowerInvariant() == ".txt" ? "text/plain" : "application/octet-stream";
                    if (!Other.Intent.MimeType.Split(',').Any(t => t == "*/*" || t == type || (t.EndsWith("/*") && type.StartsWith(t.TrimEnd('*')))))
                    {
                        return "the picker does not offer " + fullPath + " (" + type + ")";
                    }
                    CloseOtherApp(Result.Ok, null, fullPath);
                    return null;
                }
                if (Other?.Intent.Action == Intent.ActionCreateDocument)
                {
                    File.WriteAllBytes(fullPath, new byte[0]);
                    CloseOtherApp(Result.Ok, new Intent().SetData(Android.Net.Uri.FromFile(fullPath)), null);
                    return null;
                }
                return "no file is asked for";
            });
        }

        // as "am start": the launcher activity brings a task in the background back, any other activity is launched on top
        public static string StartActivity(string activityName, IDictionary<string, string> extras)
        {
            return Invoke(() =>
            {
                Type type = AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && string.Equals(t.Name, activityName, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    return "no activity " + activityName;
                }
                if (type == MainLauncher && Top != null)
                {
                    InBackground = false;
                    if (Other == null && Prompt == null)
                    {
                        Perform(Top, Activity.State.Resumed);
                    }
                    return null;
                }
                var intent = new Intent(Application, type);
                foreach (var extra in extras ?? new Dictionary<string, string>())
                {
                    intent.PutExtra(extra.Key, extra.Value);
                }
                Launch(Top, intent, -1);
                return null;
            });
        }

        private static string Blocked()
        {
            Activity top = Top;
            if (top == null || InBackground)
            {
                return "the app is not on the screen";
            }
            if (Prompt != null)
            {
                return "a permission prompt is open: allow or deny";
            }
            if (Other != null)
            {
                return "another app is in front: back returns to the app";
            }
            if (top.dialogs.Count > 0)
            {
                return "a dialog is open: answer it with dialog or back";
            }
            if (AndroidHUD.AndHUD.Shared.Showing)
            {
                return "the progress HUD covers the screen";
            }
            return null;
        }

        #endregion
    }
}
