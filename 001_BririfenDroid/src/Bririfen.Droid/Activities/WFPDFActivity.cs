/*
 * Downloads a PDF from the URL passed in the "documentPath" intent extra and shows it in a
 * Syncfusion SfPdfViewer with its built-in toolbar hidden. OnCreate shows a blocking loading
 * overlay and starts ShowDocument on a background task after a short delay. ShowDocument fetches
 * the bytes with HttpClient and loads them into the viewer on the UI thread. The overlay is
 * dismissed by PdfViewer_DocumentLoaded, either from the viewer's event or called directly on
 * failure. OnDestroy unloads the viewer.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.Infrastructure;
using Syncfusion.SfPdfViewer.Android;
using Android.Util;
using Android.Content.PM;

using Xamarin.Essentials;
using Plugin.BluetoothLE;
using Newtonsoft.Json;
using System.IO;
using Bririfen.Droid.Infrastructure;
using AndroidHUD;
using FFImageLoading;
using Java.Nio;
using AndroidX.Core.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using Android.Content.Res;

namespace Bririfen.Droid.Activities
{
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = false)]
    public class WFPDFActivity : AppCompatActivity
    {
        /// <summary>
        /// Expected to be an absolute URL; WFNewsDetailActivity passes its normalized https link
        /// here.
        /// </summary>
        private string documentPath;
        private SfPdfViewer pdfViewer;
        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.documentPath = this.Intent.GetStringExtra("documentPath");

            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
                Window.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#484F54"));
            }

            SetContentView(Resource.Layout.PDF_Info);
            this.toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.pdf_detail_tolbar);
            this.pdfViewer = FindViewById<SfPdfViewer>(Resource.Id.pdfViewer);
            SetSupportActionBar(this.toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            this.toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            this.toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            this.toolbar.Title = null;
            string toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("NavNews"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(toolbarTitle);

            var backarrow = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.arrow_back_24dp, null);
            backarrow.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(backarrow);

            // The viewer's own toolbar is disabled and hidden, so the app toolbar is the only one
            // shown.
            this.pdfViewer.Toolbar.Enabled = false;
            this.pdfViewer.Toolbar.Visibility = ViewStates.Gone;

            // The overlay stays up until PdfViewer_DocumentLoaded dismisses it, on success or on
            // failure.
            AndHUD.Shared.Show(this, LocalizedString.GetString("LoadingDocument"), -1, MaskType.Black);
            Task.Factory.StartNew(async () =>
            {
                // There seems to be an issue where when loading the PDF too soon, the view doesn't 
                // show up at all. This delay solves this issue.
                await Task.Delay(50);
                this.ShowDocument();
            });
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            Finish();
            return true;
        }

        /// <summary>
        /// The level is ignored; every trim callback clears the image cache and forces a full
        /// collection.
        /// </summary>
        public override void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
            // Tell the image loader library that it may clear the cache.
            ImageService.Instance.InvalidateMemoryCache();

            // Perform a complete garbage collection (which works with the image loader library's help)
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

            // Forward the call.
            base.OnTrimMemory(level);
        }

        /// <summary>
        /// The viewer is unloaded before the base teardown runs.
        /// </summary>
        protected override void OnDestroy()
        {
            // Perform a cleanup.
            this.pdfViewer.Unload();

            // Forward the call.
            base.OnDestroy();
        }

        /// <summary>
        /// A null or invalid path, a failed request or an error status throws from
        /// GetByteArrayAsync and lands in the catch, which shows a toast and still dismisses the
        /// overlay.
        /// </summary>
        private async void ShowDocument()
        {
            byte[] documentBytes;
            try
            {
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    documentBytes = await client.GetByteArrayAsync(this.documentPath);
                    RunOnUiThread(() =>
                    {
                        using (var stream = new MemoryStream(documentBytes))
                        {
                            // The handler is attached before LoadDocument, so the event cannot
                            // fire before it is listening.
                            this.pdfViewer.DocumentLoaded += PdfViewer_DocumentLoaded;
                            this.pdfViewer.LoadDocument(stream);
                        }
                    });
                }

            }
            catch
            {
                Toaster.ShowToast(LocalizedString.GetString("PDFLoadError"), true, ToastLength.Long);
                // Called directly with null arguments so that the overlay is dismissed even though
                // no document loaded.
                PdfViewer_DocumentLoaded(null, null);
            }
        }

        /// <summary>
        /// Detaches itself so the handler runs once per load, then dismisses the overlay on the UI
        /// thread.
        /// </summary>
        private void PdfViewer_DocumentLoaded(object sender, EventArgs e)
        {
            // Dismiss the loading notification.
            RunOnUiThread(() => {
                if (this.pdfViewer != null)
                    this.pdfViewer.DocumentLoaded -= PdfViewer_DocumentLoaded;

                AndHUD.Shared.Dismiss(this);
            });
        }
    }
}
