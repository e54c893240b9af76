/*
 * Shows one news entry: the entry is taken from the shared NewsService at construction, and the
 * layout is set up in OnCreate with only the title, date and a progress circle visible.
 * LoadNewsEntry then runs on a background thread and fetches a fresh copy of the entry. It posts
 * RedrawView to the UI thread, which fills in the text, image and video thumbnail, and once a
 * video URL is resolved it shows the play icon. Links inside HTML content are rerouted through
 * MyClickableSpan. PDFs open in WFPDFActivity, other links in a browser chooser, and the video
 * opens in WFVideoActivity via the same shared service.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Android.Text;

using Xamarin.Essentials;
using Bririfen.SharedLib.Models;
using Android.Text.Method;
using Android.Content.PM;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.Infrastructure;
using Plugin.Connectivity;
using Android.Text.Style;
using Java.Lang;
using Bririfen.Droid.Infrastructure;
using Android.Content.Res;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;
using Bririfen.Droid.Services;
using FFImageLoading;

namespace Bririfen.Droid.Activities
{
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = false)]
    public class WFNewsDetailActivity : AppCompatActivity
    {
        /// <summary>
        /// Entry shown on this screen; starts as the service's current entry and is replaced by the
        /// fetched copy when LoadNewsEntry gets one back.
        /// </summary>
        private WFNews news = null;

        private TextView titleLabel;
        private TextView dateLabel;
        private ProgressBar progressCircle;
        private TextView contentText;
        private ImageView newsImage;
        private View spacerView;
        private ImageView videoThumbnail;
        private ImageView playVideoIcon;

        /// <summary>
        /// Runs before OnCreate, so callers must set NewsService's CurrentNewsEntry before starting
        /// this activity; an unread entry is marked read here whether or not the later reload
        /// succeeds.
        /// </summary>
        public WFNewsDetailActivity() : base()
        {
            // Load our news entry.
            this.news = NewsService.Instance().CurrentNewsEntry;
            if (this.news.IsUnread)
                NewsService.Instance().MarkNewsEntryAsRead(this.news.NewsUid);
        }

        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The Window bar color calls are only made on API 21 and later.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
                Window.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#484F54"));
            }

            SetContentView(Resource.Layout.News_Info);
            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.news_detail_toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // Clearing the plain title leaves only the HTML-formatted title set next through
            // TitleFormatted.
            toolbar.Title = null;
            string toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("NavNews"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(toolbarTitle);

            var backarrow = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.arrow_back_24dp, null);
            // SrcAtop tints only the arrow's opaque pixels, so its transparent background stays
            // transparent.
            backarrow.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(backarrow);


            this.dateLabel = FindViewById<TextView>(Resource.Id.newsDetailDate);
            this.titleLabel = FindViewById<TextView>(Resource.Id.newsDetailTitle);
            this.progressCircle = FindViewById<ProgressBar>(Resource.Id.progress);
            this.contentText = FindViewById<TextView>(Resource.Id.contentText);
            this.newsImage = FindViewById<ImageView>(Resource.Id.newsDetailImage);
            this.spacerView = FindViewById<View>(Resource.Id.newsDetailSpacer);
            this.videoThumbnail = FindViewById<ImageView>(Resource.Id.newsDetailVideo);
            this.playVideoIcon = FindViewById<ImageView>(Resource.Id.playVideo);

            // The date comes from the cached entry; RedrawView never touches it, so it keeps this
            // value after the reload.
            this.dateLabel.Text = this.news.TimeStamp.Date.ToShortDateString();
            this.titleLabel.Text = this.news.Title;
            this.titleLabel.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            this.titleLabel.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.Normal);
            this.contentText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
            // These stay hidden until RedrawView shows the parts the loaded entry has; the
            // progress circle stays visible meanwhile.
            this.contentText.Visibility = ViewStates.Gone;
            this.newsImage.Visibility = ViewStates.Gone;
            this.spacerView.Visibility = ViewStates.Gone;
            this.videoThumbnail.Visibility = ViewStates.Gone;
            this.playVideoIcon.Visibility = ViewStates.Gone;

            // LoadNewsEntry is async void, so the started task ends at its first await; this await
            // does not wait for the fetch, and all later view updates are posted with
            // RunOnUiThread.
            await Task.Factory.StartNew(() => LoadNewsEntry());
        }

        /// <summary>
        /// Every item finishes the activity; the only one this class sets up is the toolbar's up
        /// arrow.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            Finish();
            return true;

        }

        /// <summary>
        /// The level is ignored: every trim callback drops the image cache and forces a full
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
        /// Touches views, so it must run on the UI thread; LoadNewsEntry posts it there after the
        /// fetch, swapping the spinner for the content.
        /// </summary>
        private async void RedrawView()
        {
            // Redraw the news entry details.
            this.progressCircle.Visibility = ViewStates.Gone;
            this.contentText.Visibility = ViewStates.Visible;

            // A non-blank SubTitle replaces the title, e.g. Title "Update" with SubTitle "Release
            // notes" shows "Release notes"; a blank or whitespace SubTitle keeps the title.
            this.titleLabel.Text = string.IsNullOrWhiteSpace(this.news.SubTitle) ? this.news.Title : this.news.SubTitle;

            // Full HTML content wins and gets clickable links; without it the plain Content text
            // is shown as is.
            if (this.news.ContentFull != null)
            {
                SetTextViewHTML(this.contentText, this.news.ContentFull);
            }
            else
            {
                this.contentText.Text = this.news.Content;
            }

            if (this.news.ImageURL != null)
            {
                this.newsImage.Visibility = ViewStates.Visible;
                // The loads are awaited one after the other, so the video thumbnail starts only
                // after the main image finishes; the spacer is shown only together with the
                // thumbnail.
                await ImageLoaderService.LoadImageToViewNoRoundingAsync(this.news.ImageURL, this.newsImage, true, false);
            }

            if (this.news.YouTubeThumbnailURL != null)
            {
                this.spacerView.Visibility = ViewStates.Visible;
                this.videoThumbnail.Visibility = ViewStates.Visible;
                await ImageLoaderService.LoadImageToViewNoRoundingAsync(this.news.YouTubeThumbnailURL, this.videoThumbnail, true, false);
            }
            
        }
        
        /// <summary>
        /// Called only after a playable URL was resolved, so taps on the thumbnail or overlay never
        /// open the video screen without one.
        /// </summary>
        private void ShowPlayVideoIcon() {
            if (this.news.YouTubeVideoURL != null) {
                this.playVideoIcon.Visibility = ViewStates.Visible;
                this.videoThumbnail.Click += PlayIt_Click;
                this.playVideoIcon.Click += PlayIt_Click;
            }
        }

        private async void LoadNewsEntry()
        {
            // Load the news entry.
            WFNews reloadedEntry = await NewsService.Instance().GetSingleNewsAsync(this.news.NewsUid);
            // When the fetch returns null, the cached entry from the constructor stays and is
            // still drawn, after an error toast.
            if (reloadedEntry != null)
            {
                this.news = reloadedEntry;
            }
            else
            {
                RunOnUiThread(() =>
                {
                    Toaster.ShowToast(LocalizedString.GetString("NewsLoadError"), true, ToastLength.Long);
                });
            }

            // Set on whichever entry was kept, so it counts as loaded even when the reload failed.
            news.Loaded = true;

            // Redraw the view.
            RunOnUiThread(() =>
            {
                RedrawView();
            });

            // The video URL is resolved after the redraw is posted, so text and images appear
            // without waiting; if no URL comes back the play icon stays hidden.
            if (!string.IsNullOrWhiteSpace(this.news.YouTubeVideoId))
            {
                Uri videoURL = await new YouTubeURIService().GetVideoURL(this.news.YouTubeVideoId);

                if (videoURL != null) {
                    // Stored on the entry because PlayIt_Click hands this same entry to
                    // WFVideoActivity.
                    this.news.YouTubeVideoURL = videoURL.OriginalString;
                    RunOnUiThread(() =>
                    {
                        ShowPlayVideoIcon();
                    });
                    return;
                } else {
                    return;
                }
            }
        }


        private void PlayIt_Click(object sender, EventArgs e)
        {
            // Offline, the video screen is not opened and a toast explains why.
            if (!CrossConnectivity.Current.IsConnected)
            {
                RunOnUiThread(() =>
                {
                    Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true, ToastLength.Long);
                });
                return;
            }

            // The intent carries no data, so the entry reaches WFVideoActivity through the shared
            // service.
            NewsService.Instance().CurrentNewsEntry = this.news;

            StartActivity(new Intent(Application.Context, typeof(WFVideoActivity)));
        }

        // helper

        private void MakeLinkClickable(SpannableStringBuilder strBuilder, URLSpan span)
        {
            // Swaps one URLSpan for a MyClickableSpan over the same range and with the same flags,
            // so taps go through the handler below instead of the default link action.
            int start = strBuilder.GetSpanStart(span);
            int end = strBuilder.GetSpanEnd(span);
            SpanTypes flags = strBuilder.GetSpanFlags(span);
            MyClickableSpan clickable = new MyClickableSpan(span.URL);
            clickable.Click += (v, u) =>
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true, ToastLength.Long);
                    return;
                }
                var url = u;
                // An http scheme becomes https; Substring(7) drops exactly the seven characters of
                // the old scheme and keeps the rest in its original case.
                if (url.ToLower().StartsWith("http://", StringComparison.InvariantCulture))
                {
                    url = "https://" + url.Substring(7);
                }
                // A link with no scheme is treated as a site-relative path and prefixed with a
                // fixed host; a path starting with fileadmin gets the file host, so
                // fileadmin/report.pdf becomes an https link there.
                if (!url.ToLower().StartsWith("https://", StringComparison.InvariantCulture))
                {
                    // use https as default
                    try 
                    {
                        if (url.ToLower().StartsWith("fileadmin", StringComparison.InvariantCulture)) 
                        {
                            url = "https://files.company.example/" + url;
                        }
                        else 
                        {
                            url = "https://www.company.example/" + url;
                        }
                    }
                    catch {
                        url = "https://www.company.example";
                    } 
                }
                // Checked on the normalized URL; PDFs open in-app in WFPDFActivity, which
                // downloads from the documentPath extra.
                if (url.ToLower().EndsWith(".pdf", StringComparison.InvariantCulture))
                {
                    StartActivity(new Intent(Application.Context, typeof(WFPDFActivity)).PutExtra("documentPath", url));
                    return;
                }
                // Other links go to a browser chooser; any failure to parse or start shows a
                // not-supported toast instead.
                try
                {
                    var uri = Android.Net.Uri.Parse(url);
                    var intent = new Intent(Intent.ActionView, uri);
                    var appname = LocalizedString.GetString("ChooseBrowser");
                    StartActivity(Intent.CreateChooser(intent, appname));
                }
                catch
                {
                    Toaster.ShowToast(LocalizedString.GetString("NotSupportedByDevice"), true, ToastLength.Long);
                }
            };

            // Range and flags were read beforehand, and removing the URLSpan leaves only the
            // custom span to react to a tap.
            strBuilder.SetSpan(clickable, start, end, flags);
            strBuilder.RemoveSpan(span);
        }

        private void SetTextViewHTML(TextView text, string html)
        {
            // The builder makes the parsed HTML mutable, so spans can be swapped in place.
            SpannableStringBuilder strBuilder = new SpannableStringBuilder(Android.Text.Html.FromHtml(html, FromHtmlOptions.ModeLegacy));

            // A second parse of the same HTML gives the same length, so spans are collected across
            // the whole text.
            Java.Lang.Object[] urls = strBuilder.GetSpans(0, Android.Text.Html.FromHtml(html, FromHtmlOptions.ModeLegacy).Length(), Java.Lang.Class.FromType(typeof(URLSpan)));
            foreach (URLSpan span in urls)
            {
                MakeLinkClickable(strBuilder, span);
            }
            text.TextFormatted = strBuilder;
            // LinkMovementMethod passes taps to ClickableSpan.OnClick; without it the rewritten
            // links would not respond.
            text.MovementMethod = LinkMovementMethod.Instance;
            text.SetLinkTextColor(Android.Graphics.Color.ParseColor("#0090BF"));
        }
    }

    /// <summary>
    /// Holds one link's URL and passes it with the tapped view to the Click delegate; with no
    /// delegate assigned, a tap does nothing.
    /// </summary>
    public class MyClickableSpan : ClickableSpan
    {
        private string url;
        public Action<View, string> Click = null;

        public MyClickableSpan(string url)
        {
            this.url = url;
        }
        public override void OnClick(View widget)
        {
            Click?.Invoke(widget, url);
        }
    }
}
