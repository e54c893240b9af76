// Stand-in for the Android-only packages Bririfen uses: Xamarin.Essentials, AndroidHUD, FFImageLoading, Plugin.FilePicker, Syncfusion's PDF viewer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        internal static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Only stores the value; the real property sets the keep-screen-on flag of the current
        /// activity's window.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public static class AppInfo
    {
        public static string PackageName => Android.AppManifest.Package;
        public static Version Version => new Version(Android.AppManifest.VersionName);
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Always reports version 10.0, where the real property reports the device's Android
        /// version.
        /// </summary>
        public static Version Version => new Version(10, 0);
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        // the share sheet opens over the app; the call returns once it is started
        public static Task RequestAsync(ShareFileRequest request)
        {
            if (!System.IO.File.Exists(request.File.FullPath))
            {
                throw new FileNotFoundException(request.File.FullPath);
            }
            // The type is fixed to text/plain and the extra holds the path as a plain string,
            // where Xamarin.Essentials uses the file's content type and a content URI.
            var intent = new Intent(Intent.ActionSend).SetType("text/plain").PutExtra("android.intent.extra.STREAM", request.File.FullPath);
            ActivityThread.StartActivity(null, Intent.CreateChooser(intent, request.Title), -1);
            return Task.CompletedTask;
        }
    }
}

namespace AndroidHUD
{
    public enum MaskType
    {
        None = 1,
        Clear = 2,
        Black = 3
    }

    public class AndHUD
    {
        private readonly List<string> texts = new List<string>();
        private System.Threading.Timer timer;

        public static AndHUD Shared { get; } = new AndHUD();

        internal string Status { get; private set; }
        internal int Progress { get; private set; }
        internal bool Showing { get; private set; }
        internal Context Context { get; private set; }

        /// <summary>
        /// No dialog is shown and maskType, the callbacks and centered are ignored; the call only
        /// records the status, progress and context, logs each new text without a progress, and
        /// arms the timeout.
        /// </summary>
        public void Show(Context context, string status = null, int progress = -1, MaskType maskType = MaskType.Black, TimeSpan? timeout = null, Action clickCallback = null, bool centered = true, Action cancelCallback = null, Action<Dialog> prepareDialogCallback = null, Action<Dialog> dialogShownCallback = null)
        {
            lock (this)
            {
                Context = context;
                Status = status;
                Progress = progress;
                Showing = true;
                if (progress < 0 && (texts.Count == 0 || texts[texts.Count - 1] != status))
                {
                    texts.Add(status);
                }
                timer?.Dispose();
                timer = timeout.HasValue ? new System.Threading.Timer(_ => Dismiss(context), null, timeout.Value, System.Threading.Timeout.InfiniteTimeSpan) : null;
            }
        }

        public void ShowSuccess(Context context, string status = null, MaskType maskType = MaskType.Black, TimeSpan? timeout = null)
        {
            Show(context, "✓ " + status, -1, maskType, timeout);
        }

        public void ShowError(Context context, string status = null, MaskType maskType = MaskType.Black, TimeSpan? timeout = null)
        {
            Show(context, "✗ " + status, -1, maskType, timeout);
        }

        // the texts (without a progress) shown since the user last looked, but for the one showing now
        internal string[] TakeTexts(bool take)
        {
            lock (this)
            {
                string[] shown = texts.Take(Showing && texts.LastOrDefault() == Status ? texts.Count - 1 : texts.Count).ToArray();
                if (take)
                {
                    texts.Clear();
                }
                return shown;
            }
        }

        public void Dismiss(Context context = null)
        {
            lock (this)
            {
                timer?.Dispose();
                timer = null;
                Showing = false;
            }
        }
    }
}

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory,
        Disk,
        All
    }
}

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public HttpClient HttpClient { get; set; }
    }
}

namespace FFImageLoading.Work
{
    public enum ImageSource
    {
        Url,
        ApplicationBundle
    }

    public interface ITransformation
    {
    }

    public class TaskParameter
    {
        private readonly ImageService service;
        private readonly string path;
        private readonly ImageSource source;
        private string placeholder;
        private ITransformation transformation;

        internal TaskParameter(ImageService service, string path, ImageSource source)
        {
            this.service = service;
            this.path = path;
            this.source = source;
        }

        /// <summary>
        /// The source argument is ignored: the placeholder is always loaded from the application
        /// bundle.
        /// </summary>
        public TaskParameter LoadingPlaceholder(string path, ImageSource source)
        {
            placeholder = path;
            return this;
        }

        public TaskParameter Transform(ITransformation transformation)
        {
            this.transformation = transformation;
            return this;
        }

        /// <summary>
        /// The transformation set by Transform is never applied, and the raw bytes are handed to
        /// the view undecoded.
        /// </summary>
        public async Task IntoAsync(ImageView imageView)
        {
            if (placeholder != null)
            {
                var placeholderBitmap = new Bitmap(await service.Load(placeholder, ImageSource.ApplicationBundle), placeholder);
                ActivityThread.Post(() => imageView.SetImageBitmap(placeholderBitmap));
            }
            byte[] data = await service.Load(path, source);
            var bitmap = new Bitmap(data, path);
            ActivityThread.Post(() => imageView.SetImageBitmap(bitmap));
        }
    }
}

namespace FFImageLoading.Transformations
{
    public enum CornerTransformType
    {
        AllRounded = 15
    }

    public class CornersTransformation : FFImageLoading.Work.ITransformation
    {
        public CornersTransformation(double cornersSize, CornerTransformType cornersTransformType)
        {
            CornersSize = cornersSize;
            CornersTransformType = cornersTransformType;
        }

        public double CornersSize { get; }
        public CornerTransformType CornersTransformType { get; }
    }
}

namespace FFImageLoading
{
    using FFImageLoading.Cache;
    using FFImageLoading.Config;
    using FFImageLoading.Work;

    public class ImageService
    {
        private readonly ConcurrentDictionary<string, byte[]> memoryCache = new ConcurrentDictionary<string, byte[]>();
        private HttpClient httpClient = new HttpClient();

        public static ImageService Instance { get; } = new ImageService();

        public void Initialize(Configuration configuration)
        {
            httpClient = configuration.HttpClient ?? httpClient;
        }

        public TaskParameter LoadUrl(string url)
        {
            return new TaskParameter(this, url, ImageSource.Url);
        }

        public TaskParameter LoadFileFromApplicationBundle(string filepath)
        {
            return new TaskParameter(this, filepath, ImageSource.ApplicationBundle);
        }

        public void InvalidateMemoryCache()
        {
            memoryCache.Clear();
        }

        /// <summary>
        /// cacheType and removeSimilar are ignored; only the exact key leaves the in-memory cache,
        /// as nothing is kept on disk.
        /// </summary>
        public Task InvalidateCacheEntryAsync(string key, CacheType cacheType, bool removeSimilar)
        {
            memoryCache.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        internal async Task<byte[]> Load(string path, ImageSource source)
        {
            if (memoryCache.TryGetValue(path, out byte[] cached))
            {
                return cached;
            }
            byte[] data;
            if (source == ImageSource.Url)
            {
                data = await httpClient.GetByteArrayAsync(path);
            }
            else
            {
                using (var stream = Application.Context.Assets.Open(path))
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    data = buffer.ToArray();
                }
            }
            memoryCache[path] = data;
            return data;
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string filePath, string fileName, byte[] dataArray)
        {
            FilePath = filePath;
            FileName = fileName;
            DataArray = dataArray;
        }

        public string FilePath { get; }
        public string FileName { get; }
        public byte[] DataArray { get; }
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public class FilePicker
    {
        // the system's file picker opens over the app; the user picks a file or goes back
        public Task<FileData> PickFile(string[] allowedTypes = null)
        {
            var completion = new TaskCompletionSource<FileData>();
            var intent = new Intent("android.intent.action.GET_CONTENT").SetType(allowedTypes == null ? "*/*" : string.Join(",", allowedTypes));
            ActivityThread.OpenPicker(intent, path => completion.SetResult(path == null ? null : new FileData(path, Path.GetFileName(path), File.ReadAllBytes(path))));
            return completion.Task;
        }
    }

    public static class CrossFilePicker
    {
        public static FilePicker Current { get; } = new FilePicker();
    }
}

namespace Syncfusion.SfPdfViewer.Android
{
    public class PdfViewerToolbar
    {
        public bool Enabled { get; set; } = true;
        public global::Android.Views.ViewStates Visibility { get; set; }
    }

    public class SfPdfViewer : global::Android.Widget.FrameLayout
    {
        private byte[] document;
        private int pageCount;

        public SfPdfViewer(Context context) : base(context)
        {
        }

        public PdfViewerToolbar Toolbar { get; } = new PdfViewerToolbar();

        public event EventHandler DocumentLoaded;

        /// <summary>
        /// Nothing is rendered: pages are counted by matching /Type /Page entries, the (?!s)
        /// skipping /Pages nodes, and a stream not starting with %PDF- records -1 without raising
        /// DocumentLoaded.
        /// </summary>
        public void LoadDocument(Stream pdfStream)
        {
            var buffer = new MemoryStream();
            pdfStream.CopyTo(buffer);
            document = buffer.ToArray();
            string text = System.Text.Encoding.ASCII.GetString(document);
            if (!text.StartsWith("%PDF-", StringComparison.Ordinal))
            {
                pageCount = -1;
                return;
            }
            pageCount = Regex.Matches(text, "/Type\\s*/Page(?!s)").Count;
            ActivityThread.Post(() => DocumentLoaded?.Invoke(this, EventArgs.Empty));
        }

        public void Unload()
        {
            document = null;
        }

        internal override string Describe()
        {
            if (document == null)
            {
                return "pdf viewer (no document)";
            }
            return pageCount < 0 ? "pdf viewer: not a PDF document (" + document.Length + " bytes)" : "pdf document: " + pageCount + " page(s), " + document.Length + " bytes";
        }
    }
}
