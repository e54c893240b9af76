// Stand-in for the phone's display and touch input: what the user sees of the app and where a tap lands.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Navigation;

namespace Android.Views
{
    internal static class Screen
    {
        internal static string Quote(string text)
        {
            return "\"" + text.Replace("\r", string.Empty).Replace("\n", "\\n") + "\"";
        }

        // the view and all its descendants, drawn or not
        internal static IEnumerable<View> Views(View root)
        {
            yield return root;
            if (root is ViewGroup group)
            {
                foreach (View child in group.children.ToList())
                {
                    foreach (View view in Views(child))
                    {
                        yield return view;
                    }
                }
            }
        }

        // the views the user sees: visible, not behind a closed drawer, not the toolbar
        private static IEnumerable<View> Shown(View root)
        {
            if (root.Visibility != ViewStates.Visible || root is Toolbar)
            {
                yield break;
            }
            yield return root;
            if (root is ViewGroup group)
            {
                foreach (View child in group.children.ToList())
                {
                    if (root is DrawerLayout drawerLayout && child == drawerLayout.Drawer && !drawerLayout.IsOpen)
                    {
                        continue;
                    }
                    foreach (View view in Shown(child))
                    {
                        yield return view;
                    }
                }
            }
        }

        // a plain view with an id (a marker such as a list item's unread bar) shows as its id
        internal static IEnumerable<string> Texts(View root)
        {
            return Shown(root).Select(v => v is ViewGroup ? null : v.GetType() == typeof(View) && v.Id != View.NoId ? Label(v).TrimEnd() : v.Describe())
                .Where(t => t != null && t != "(tap)");
        }

        private static string Label(View view)
        {
            string name = view.Id == View.NoId ? null : Resources.NameOf(view.Id);
            return name == null ? string.Empty : "[" + name + "] ";
        }

        internal static IEnumerable<string> Describe(View view, string indent)
        {
            if (view.Visibility != ViewStates.Visible || view is Toolbar)
            {
                yield break;
            }
            if (view is RecyclerView list)
            {
                yield return indent + Label(list) + "list (" + list.ChildCount + " items)";
                foreach (View item in list.children)
                {
                    string text = string.Join(" | ", Texts(item).Select(t => t.Length > 100 ? t.Substring(0, 99) + "…\"" : t));
                    yield return indent + "  - " + text + (item.IsClickable ? " (tap)" : string.Empty);
                }
                yield break;
            }
            string self = view.Describe();
            if (self != null)
            {
                yield return indent + Label(view) + self + (view.Enabled ? string.Empty : " (disabled)");
                indent += "  ";
            }
            if (view is ViewGroup group)
            {
                foreach (View child in group.children.ToList())
                {
                    if (view is DrawerLayout drawerLayout && child == drawerLayout.Drawer)
                    {
                        continue;
                    }
                    foreach (string line in Describe(child, indent))
                    {
                        yield return line;
                    }
                }
            }
        }

        /// <summary>
        /// Android's activity also passes the menu to fragments when OnCreateOptionsMenu returns
        /// false, and calls OnPrepareOptionsMenu before showing it. This stub asks fragments only
        /// after a true return, never calls OnPrepareOptionsMenu, and reuses the menu cached in
        /// activity.optionsMenu for as long as that field stays set.
        /// </summary>
        internal static Menu OptionsMenu(Activity activity)
        {
            if (!(activity is AppCompatActivity appCompatActivity) || appCompatActivity.SupportToolbar == null)
            {
                return null;
            }
            if (activity.optionsMenu == null)
            {
                var menu = new Menu(activity);
                if (activity.OnCreateOptionsMenu(menu))
                {
                    foreach (Fragment fragment in appCompatActivity.SupportFragmentManager.Fragments.Where(f => f.HasOptionsMenu && f.View != null))
                    {
                        fragment.OnCreateOptionsMenu(menu, new MenuInflater());
                    }
                }
                activity.optionsMenu = menu;
            }
            return activity.optionsMenu;
        }

        private static string OtherAppDescription(ActivityThread.OtherApp other)
        {
            Intent intent = other.Intent;
            string chooser = null;
            if (intent.Action == Intent.ActionChooser)
            {
                chooser = intent.GetStringExtra(Intent.ExtraTitle);
                intent = (Intent)intent.extras[Intent.ExtraIntent];
            }
            string data = intent.Data?.ToString() ?? string.Empty;
            string what;
            if (other.Picked != null)
            {
                what = "file picker for " + intent.MimeType + " (pick <path> | back)";
            }
            else if (intent.Action == Intent.ActionCreateDocument)
            {
                what = "documents: save " + intent.GetStringExtra(Intent.ExtraTitle) + " as " + intent.MimeType + " (pick <path> | back)";
            }
            else if (intent.Action == Intent.ActionSend && intent.MimeType == "message/rfc822")
            {
                string[] to = intent.extras.TryGetValue(Intent.ExtraEmail, out object value) ? (string[])value : new string[0];
                what = "mail to " + string.Join(", ", to) + ", subject " + Quote(intent.GetStringExtra(Intent.ExtraSubject) ?? string.Empty);
            }
            else if (intent.Action == Intent.ActionSend)
            {
                what = "share sheet: " + intent.GetStringExtra("android.intent.extra.STREAM");
            }
            else if (data.StartsWith("market:", StringComparison.Ordinal) || data.Contains("play.google.com"))
            {
                what = "store " + data;
            }
            else if (data.StartsWith("http", StringComparison.Ordinal))
            {
                what = "browser " + data;
            }
            else
            {
                what = ("settings " + intent.Action + " " + data).TrimEnd();
            }
            return "== other app: " + what + (chooser == null ? string.Empty : " (chosen from " + Quote(chooser) + ")");
        }

        internal static string Render(bool take)
        {
            var lines = new List<string>();
            Activity top = ActivityThread.Top;
            if (top == null || ActivityThread.InBackground)
            {
                lines.Add(top == null ? "== home screen (the app is not running)" : "== home screen (the app is in the background)");
            }
            else if (ActivityThread.Other != null)
            {
                lines.Add(OtherAppDescription(ActivityThread.Other));
            }
            else
            {
                var toolbar = (top as AppCompatActivity)?.SupportToolbar;
                string title = toolbar?.Title ?? top.Attribute?.Label;
                lines.Add("== " + top.GetType().Name + (string.IsNullOrEmpty(title) ? string.Empty : ": " + Resources.ResolveString(title)));
                DrawerLayout drawerLayout = Views(top.Window.Decor).OfType<DrawerLayout>().FirstOrDefault();
                if (toolbar?.NavigationClick != null)
                {
                    lines.Add("   up: " + (drawerLayout?.IsOpen == true ? "closes" : "opens") + " the drawer");
                }
                else if (toolbar?.UpEnabled == true)
                {
                    lines.Add("   up: back");
                }
                Menu menu = OptionsMenu(top);
                if (menu != null && menu.Items.Any())
                {
                    lines.Add("   menu: " + string.Join(" | ", menu.Items.Select(i => i.Title)));
                }
                if (drawerLayout?.IsOpen == true && drawerLayout.Drawer != null)
                {
                    lines.Add("   drawer:");
                    lines.AddRange(Describe(drawerLayout.Drawer, "     "));
                    if (drawerLayout.Drawer is NavigationView navigationView)
                    {
                        lines.AddRange(navigationView.Items.Items.Select(i => "     " + i.Describe()));
                    }
                }
                else
                {
                    lines.AddRange(Describe(top.Window.Decor, "   "));
                }
                foreach (Android.App.AlertDialog dialog in top.dialogs.OfType<Android.App.AlertDialog>())
                {
                    lines.AddRange(dialog.Describe());
                }
                if (ActivityThread.Prompt != null)
                {
                    lines.Add("-- permission: allow " + AppManifest.Label + " to " + string.Join(", ", ActivityThread.Prompt.Asked.Select(p => p.Substring(p.LastIndexOf('.') + 1))) + "? (allow | deny)");
                }
                string[] hudTexts = AndroidHUD.AndHUD.Shared.TakeTexts(take);
                if (hudTexts.Length > 0)
                {
                    lines.Add("-- HUD texts shown: " + string.Join(" > ", hudTexts.Select(Quote)));
                }
                if (AndroidHUD.AndHUD.Shared.Showing)
                {
                    int progress = AndroidHUD.AndHUD.Shared.Progress;
                    lines.Add("-- HUD: " + Quote(AndroidHUD.AndHUD.Shared.Status ?? string.Empty) + (progress >= 0 ? " " + progress + "%" : string.Empty));
                }
            }
            lines.AddRange(ActivityThread.TakeToasts(take).Select(t => "-- toast: " + Quote(t)));
            return string.Join(Environment.NewLine, lines);
        }

        internal static View FindById(Activity top, string idName)
        {
            return Shown(top.Window.Decor).FirstOrDefault(v => v.Id != View.NoId && string.Equals(Resources.NameOf(v.Id), idName, StringComparison.OrdinalIgnoreCase));
        }

        internal static void TypeInto(EditText edit, string text)
        {
            if (edit.Text.Length > 0)
            {
                edit.Text = string.Empty;
            }
            foreach (char c in text)
            {
                edit.TypeCharacter(c);
            }
        }

        // a tap on the view with the id or the text lands on it or on its nearest clickable parent
        internal static string Tap(Activity top, string target)
        {
            DrawerLayout drawerLayout = Views(top.Window.Decor).OfType<DrawerLayout>().FirstOrDefault();
            View root = top.Window.Decor;
            if (drawerLayout?.IsOpen == true && drawerLayout.Drawer != null)
            {
                if (drawerLayout.Drawer is NavigationView navigationView && navigationView.Items.Find(target) is MenuItem item)
                {
                    navigationView.Select(item);
                    return null;
                }
                root = drawerLayout.Drawer;
            }
            List<View> shown = Shown(root).ToList();
            foreach (TextView textView in shown.OfType<TextView>())
            {
                var link = textView.Links.FirstOrDefault(l => string.Equals(l.Text.Trim(), target, StringComparison.OrdinalIgnoreCase));
                if (link.Span != null)
                {
                    link.Span.OnClick(textView);
                    return null;
                }
            }
            View view = FindById(top, target) is View byId && shown.Contains(byId) ? byId
                : shown.OfType<TextView>().FirstOrDefault(t => string.Equals(t.Text.Trim(), target, StringComparison.OrdinalIgnoreCase))
                ?? shown.OfType<TextView>().FirstOrDefault(t => t.Text.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0);
            if (view == null)
            {
                return "nothing on the screen is '" + target + "'";
            }
            View clickable = view;
            while (clickable != null && !clickable.IsClickable && !(clickable is CompoundButton))
            {
                clickable = clickable.parent;
            }
            if (clickable == null)
            {
                return "'" + target + "' does not react to a tap";
            }
            if (!clickable.Enabled)
            {
                return "'" + target + "' is disabled";
            }
            if (clickable is CompoundButton compoundButton)
            {
                compoundButton.Checked = !compoundButton.Checked;
            }
            clickable.PerformClick();
            return null;
        }
    }
}
