// Stand-in for Android.Content, Android.Net, Android.OS and the other small namespaces of the platform that Bririfen calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Views.InputMethods;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Attribute
        {
            public const int StateChecked = 16842912;
        }

        public static class Id
        {
            public const int Message = 16908299;
            public const int Home = 16908332;
        }

        public static class Layout
        {
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }

    // the app's AndroidManifest.xml, as the package manager reads it
    internal static class AppManifest
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static XElement root;

        private static XElement Root
        {
            get
            {
                if (root == null)
                {
                    string path = new[] { "AndroidManifest.xml", "Properties/AndroidManifest.xml" }
                        .Select(p => System.IO.Path.Combine(ActivityThread.AppDirectory, p)).First(File.Exists);
                    root = XDocument.Load(path).Root;
                }
                return root;
            }
        }

        internal static string Package => (string)Root.Attribute("package");
        internal static string VersionName => (string)Root.Attribute(AndroidNs + "versionName");
        internal static string Label => Android.Content.Res.Resources.ResolveString((string)Root.Element("application")?.Attribute(AndroidNs + "label") ?? Package);

        internal static IEnumerable<string> Permissions => Root.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name"));
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string uriString;

        private Uri(string uriString)
        {
            this.uriString = uriString;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(string path)
        {
            return new Uri(new System.Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
        }

        internal string LocalPath => new System.Uri(uriString).LocalPath;

        public override string ToString()
        {
            return uriString;
        }
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }

    public sealed class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        N = 24,
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// SdkInt is fixed at Q in this stub, so every version check sees API level 29, whereas
            /// on Android it reports the API level of the running device.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// DensityDpi is fixed at 420 in this stub, whereas Android's DisplayMetrics reports the
        /// density of the actual screen.
        /// </summary>
        public int DensityDpi { get; } = 420;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }

    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    public enum ScreenOrientation
    {
        Unspecified = -1
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string packageName, string versionName)
        {
            PackageName = packageName;
            VersionName = versionName;
        }

        public string PackageName { get; }
        public string VersionName { get; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static PackageManager Instance { get; } = new PackageManager();

        /// <summary>
        /// The flags argument is ignored, and only the package named in the app's manifest is
        /// found. For any other name this stub throws InvalidOperationException, whereas Android
        /// throws PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            if (packageName != AppManifest.Package)
            {
                throw new InvalidOperationException("NameNotFoundException: " + packageName);
            }
            return new PackageInfo(packageName, AppManifest.VersionName);
        }
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
    }

    public sealed class AssetManager : Java.Lang.Object
    {
        internal static AssetManager Instance { get; } = new AssetManager();

        public Stream Open(string fileName)
        {
            return File.OpenRead(System.IO.Path.Combine(ActivityThread.AppDirectory, "Assets", fileName));
        }
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        public sealed class Theme : Java.Lang.Object
        {
        }

        private static Dictionary<int, (string Kind, string Name)> names;
        private static Dictionary<string, string> strings;

        internal static Resources Instance { get; } = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        // the app's generated Resource class: nested Id, Layout, Drawable, String … with the numbers aapt gave
        private static Dictionary<int, (string Kind, string Name)> Names
        {
            get
            {
                if (names == null)
                {
                    Type resource = ActivityThread.AppResourceType;
                    var table = new Dictionary<int, (string, string)>();
                    foreach (Type kind in new[] { resource, typeof(Android.Resource) })
                    {
                        foreach (Type nested in kind.GetNestedTypes())
                        {
                            foreach (FieldInfo f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(x => x.IsLiteral && x.FieldType == typeof(int)))
                            {
                                table[(int)f.GetValue(null)] = ((kind == resource ? string.Empty : "android:") + nested.Name.ToLowerInvariant(), f.Name);
                            }
                        }
                    }
                    names = table;
                }
                return names;
            }
        }

        internal static string NameOf(int id)
        {
            return Names.TryGetValue(id, out var name) ? name.Name : null;
        }

        // "@+id/x", "@id/x", "@layout/x", "@android:id/message" … to the number
        internal static int IdOf(string reference)
        {
            string body = reference.TrimStart('@', '+');
            string kind = body.Substring(0, body.IndexOf('/'));
            string name = body.Substring(body.IndexOf('/') + 1);
            var matches = Names.Where(n => n.Value.Kind == kind && string.Equals(n.Value.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                throw new NotFoundException("No resource found that matches the given name " + reference);
            }
            return matches.Where(m => m.Value.Name == name).Concat(matches).First().Key;
        }

        private static string Folder(string name)
        {
            return System.IO.Path.Combine(ActivityThread.AppDirectory, "Resources", name);
        }

        internal static string LayoutFile(int id)
        {
            if (!Names.TryGetValue(id, out var name) || name.Kind != "layout")
            {
                throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            }
            string file = Directory.Exists(Folder("layout")) ? Directory.GetFiles(Folder("layout"), "*.xml")
                .FirstOrDefault(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), name.Name, StringComparison.OrdinalIgnoreCase)) : null;
            return file ?? throw new NotFoundException("layout/" + name.Name + ".xml");
        }

        internal static string ResolveString(string value)
        {
            if (value == null || !value.StartsWith("@string/", StringComparison.Ordinal))
            {
                return value?.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
            }
            if (strings == null)
            {
                strings = Directory.Exists(Folder("values")) ? Directory.GetFiles(Folder("values"), "*.xml")
                    .SelectMany(f => XDocument.Load(f).Root.Elements("string"))
                    .ToDictionary(e => (string)e.Attribute("name"), e => e.Value) : new Dictionary<string, string>();
            }
            string key = value.Substring("@string/".Length);
            return strings.TryGetValue(key, out string text) ? ResolveString(text) : throw new NotFoundException(value);
        }

        internal static Drawable LoadDrawable(int id)
        {
            if (!Names.TryGetValue(id, out var name) || !(name.Kind == "drawable" || name.Kind == "mipmap" || name.Kind == "color"))
            {
                throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            }
            return new Drawable(name.Kind + "/" + name.Name);
        }

        public string GetString(int id)
        {
            if (!Names.TryGetValue(id, out var name) || name.Kind != "string")
            {
                throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
            }
            return ResolveString("@string/" + name.Name);
        }
    }
}

namespace Android.Content
{
    public enum TrimMemory
    {
        RunningModerate = 5,
        UiHidden = 20,
        Complete = 80
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
        void Dispose();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public interface IDialogInterfaceOnCancelListener
    {
        void OnCancel(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";

        public Resources Resources => Resources.Instance;
        public AssetManager Assets => AssetManager.Instance;
        public Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Instance;
        public string PackageName => AppManifest.Package;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// This stub knows only the input-method and location services and builds a new object on
        /// each call. Every other name gives null here, although Android returns a system service
        /// for many more names.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case InputMethodService:
                    return new InputMethodManager();
                case LocationService:
                    return new LocationManager();
                default:
                    return null;
            }
        }

        public Java.IO.File GetExternalFilesDir(string type)
        {
            // The directory is built under the desktop user's home folder and created on the spot.
            // On Android, GetExternalFilesDir points into the app's folder on the device's
            // external storage.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dir = new Java.IO.File(System.IO.Path.Combine(home, "Android", "data", PackageName, "files", type ?? string.Empty));
            Directory.CreateDirectory(dir.AbsolutePath);
            return dir;
        }

        public virtual void StartActivity(Intent intent)
        {
            ActivityThread.StartActivity(this as Android.App.Activity, intent, -1);
        }
    }

    public class ContextWrapper : Context
    {
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        internal readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        internal readonly List<string> categories = new List<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// The packageContext argument is ignored here, and only the activity type is kept.
        /// Android's Intent uses that context to name the package of the component.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        internal Type Component { get; }
        internal string MimeType { get; private set; }
        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent AddCategory(string category)
        {
            categories.Add(category);
            return this;
        }

        public Intent SetType(string type)
        {
            MimeType = type;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string[] value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            extras[name] = value;
            return this;
        }

        internal Intent PutExtra(string name, Intent value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out object value) ? value as string : null;
        }
    }

    public sealed class ParcelFileDescriptor : Java.Lang.Object
    {
        private readonly FileStream stream;

        internal ParcelFileDescriptor(FileStream stream)
        {
            this.stream = stream;
            FileDescriptor = new Java.IO.FileDescriptor(stream);
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }

        public override void Dispose()
        {
            stream.Dispose();
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode)
        {
            // This stub treats the URI as a local file path and opens it directly with a
            // FileStream, while Android resolves content URIs through their provider. Any mode
            // containing "w" gives write-only access here, so "rw" cannot read, whereas Android
            // opens "rw" for both reading and writing.
            FileMode fileMode = mode.Contains("w") ? (mode.Contains("a") ? FileMode.Append : FileMode.Create) : FileMode.Open;
            return new ParcelFileDescriptor(new FileStream(uri.LocalPath, fileMode, mode.Contains("w") ? FileAccess.Write : FileAccess.Read));
        }
    }
}
