using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Android.Widget;
using Android.Graphics;

using System;

using Bririfen.Droid.Activities;
using Bririfen.SharedLib.ViewModels;
using Plugin.Connectivity;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.Droid.Infrastructure;

namespace Bririfen.Droid.Fragments
{
    /// <summary>
    /// Fragment for the About screen; defaultPadding, the font sizes and buttonHeight used below
    /// are inherited from WFFragmentBase.
    /// </summary>
    public class WFAboutTheAppFragment : WFFragmentBase
    {
        /// <summary>
        /// Button references are kept only so OnDestroyView can detach the Click handlers attached
        /// in OnCreateView; every OnCreateView call assigns them again.
        /// </summary>
        private AppCompatButton sendMailButton;
        private AppCompatButton openBrowserButton;
        private AppCompatButton openPrivacyButton;

        /// <summary>
        /// Supplies the mail address, website URL and privacy document URL read by the click
        /// handlers; it is disposed and set to null in OnDestroyView.
        /// </summary>
        private WFAboutTheAppViewModel viewModel;

        public WFAboutTheAppFragment() : base()
        {
            // Created for the first view; OnCreateView creates it again if OnDestroyView has
            // already disposed it.
            this.viewModel = new WFAboutTheAppViewModel();
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // A fragment instance can get a new view after OnDestroyView, for example when it
            // comes back from the back stack, and OnDestroyView nulls the view model; without this
            // line the click handlers would dereference null.
            this.viewModel = this.viewModel ?? new WFAboutTheAppViewModel();

            // The scroll view is the returned root, and contentLayout is its only child, so
            // content taller than the screen scrolls.
            ScrollView scrollview = new ScrollView(this.Activity)
            {
                LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)
            };
            scrollview.SetBackgroundColor(Color.White);

            // create content linear layout
            LinearLayout contentLayout = new LinearLayout(this.Activity);
            contentLayout.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            contentLayout.Orientation = Orientation.Vertical;
            contentLayout.SetBackgroundColor(Color.White);

            // create linear layout and add to apps content layout
            LinearLayout innerContent = new LinearLayout(this.Activity);
            innerContent.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            innerContent.Orientation = Orientation.Vertical;
            // Only the inner content is padded; the blue border and the footer are added to
            // contentLayout directly so they span the full width.
            innerContent.SetPadding(this.defaultPadding, this.defaultPadding, this.defaultPadding, this.defaultPadding);

            //// create imageview for logo
            ImageView image = new ImageView(this.Activity);
            image.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            image.SetPadding(0, 0, 0, this.defaultPadding);
            image.SetImageResource(Resource.Drawable.logo_volume);
            innerContent.AddView(image);

            // get version info and add to content layout
            Android.Content.PM.PackageInfo info = Activity.PackageManager.GetPackageInfo(this.Activity.PackageName, 0);

            // create app version textview
            TextView textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#0D0D0D"));
            textView.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Normal);
            // Half padding is truncated to int: a defaultPadding of 16 gives 8, one of 15 gives 7.
            textView.SetPadding(0, (int)(0.5 * this.defaultPadding), 0, 0);
            textView.SetSingleLine(true);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("Version") + " " + info.VersionName;
            innerContent.AddView(textView);

            // create description textview
            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#484F54"));
            textView.SetPadding(0, this.defaultPadding, 0, 0);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutDescription");
            innerContent.AddView(textView);


            //textview for info text
            textView = new TextView(this.Activity);
            // Titles are bold in an accent color with full top padding, and each body text under a
            // title uses half top padding so it sits close to its heading.
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#0090BF"));
            textView.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Normal);
            textView.SetPadding(0, this.defaultPadding, 0, 0);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutInfo");
            innerContent.AddView(textView);

            //textview for info text
            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#484F54"));
            textView.SetPadding(0, (int)(0.5 * this.defaultPadding), 0, 0);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutInfoText");
            innerContent.AddView(textView);

            //textview for privacy title
            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#0090BF"));
            textView.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Normal);
            textView.SetPadding(0, this.defaultPadding, 0, 0);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutPrivacy");
            innerContent.AddView(textView);

            //textview for privacy text
            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#484F54"));
            // The privacy text also gets full bottom padding to keep it apart from the button that
            // follows.
            textView.SetPadding(0, (int)(0.5 * this.defaultPadding), 0, this.defaultPadding);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutPrivacyText");
            innerContent.AddView(textView);

            // This first button opens the privacy document, but it is built in the
            // openBrowserButton field, which is reused for the web button further down.
            this.openBrowserButton = new AppCompatButton(this.Activity);
            this.openBrowserButton.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            this.openBrowserButton.Gravity = GravityFlags.Center;
            this.openBrowserButton.Text = LocalizedString.GetString("AboutPrivacyButton");
            this.openBrowserButton.SetBackgroundResource(Resource.Drawable.button_green);
            this.openBrowserButton.SetTextSize(Android.Util.ComplexUnitType.Dip, this.buttonFontSize);
            this.openBrowserButton.SetPadding(this.defaultPadding, 0, this.defaultPadding, 0);
            // Minimum, min, exact and max height are all set to buttonHeight, so the button height
            // stays fixed whatever the text or background drawable would ask for.
            this.openBrowserButton.SetMinimumHeight(this.buttonHeight);
            this.openBrowserButton.SetMinHeight(this.buttonHeight);
            this.openBrowserButton.SetHeight(this.buttonHeight);
            this.openBrowserButton.SetMaxHeight(this.buttonHeight);
            this.openBrowserButton.Click += this.OpenPrivacyButton_Click;
            innerContent.AddView(this.openBrowserButton);
            // Keeps the privacy button before openBrowserButton is overwritten for the web button;
            // without this copy OnDestroyView could not detach OpenPrivacyButton_Click.
            this.openPrivacyButton = this.openBrowserButton;

            //create spacing below the button
            View viewSpacing = new View(this.Activity);
            // A spacer 20 px wide and defaultPadding high; in the vertical layout only its height
            // matters.
            viewSpacing.LayoutParameters = new ViewGroup.MarginLayoutParams(20, this.defaultPadding);
            innerContent.AddView(viewSpacing);

            //create horizontal line
            viewSpacing = new View(this.Activity);
            // A full-width view 1 px high with a background color serves as a divider line.
            viewSpacing.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, 1);
            viewSpacing.SetBackgroundColor(Color.ParseColor("#484F54"));
            innerContent.AddView(viewSpacing);


            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#484F54"));
            textView.SetPadding(0, this.defaultPadding, 0, 0);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutAnyQuestions");
            innerContent.AddView(textView);

            textView = new TextView(this.Activity);
            textView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeRegular);
            textView.SetTextColor(Color.ParseColor("#484F54"));
            textView.SetPadding(0, (int)(0.5 * this.defaultPadding), 0, this.defaultPadding);
            textView.SetSingleLine(false);
            textView.Gravity = GravityFlags.Left;
            textView.Text = LocalizedString.GetString("AboutGetInContact");
            innerContent.AddView(textView);

            this.sendMailButton = new AppCompatButton(this.Activity);
            this.sendMailButton.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            this.sendMailButton.Gravity = GravityFlags.Center;
            this.sendMailButton.Text = LocalizedString.GetString("AboutButtonMail");
            this.sendMailButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            this.sendMailButton.SetBackgroundResource(Resource.Drawable.button_grey);
            this.sendMailButton.SetTextSize(Android.Util.ComplexUnitType.Dip, this.buttonFontSize);
            this.sendMailButton.SetPadding(this.defaultPadding, 0, this.defaultPadding, 0);
            this.sendMailButton.SetMinimumHeight(this.buttonHeight);
            this.sendMailButton.SetMinHeight(this.buttonHeight);
            this.sendMailButton.SetHeight(this.buttonHeight);
            this.sendMailButton.SetMaxHeight(this.buttonHeight);

            this.sendMailButton.Click += this.SendMailButton_Click;
            innerContent.AddView(this.sendMailButton);

            //create spacing between the two buttons
            viewSpacing = new View(this.Activity);
            viewSpacing.LayoutParameters = new ViewGroup.MarginLayoutParams(20, this.defaultPadding);
            innerContent.AddView(viewSpacing);

            // From here on the field holds the web button, which is the one OnDestroyView detaches
            // OpenBrowserButton_Click from.
            this.openBrowserButton = new AppCompatButton(this.Activity);
            this.openBrowserButton.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            this.openBrowserButton.Gravity = GravityFlags.Center;
            this.openBrowserButton.Text = LocalizedString.GetString("AboutButtonInternet");
            this.openBrowserButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            this.openBrowserButton.SetBackgroundResource(Resource.Drawable.button_grey);
            this.openBrowserButton.SetTextSize(Android.Util.ComplexUnitType.Dip, this.buttonFontSize);
            this.openBrowserButton.SetPadding(this.defaultPadding, 0, this.defaultPadding, 0);
            this.openBrowserButton.SetMinimumHeight(this.buttonHeight);
            this.openBrowserButton.SetMinHeight(this.buttonHeight);
            this.openBrowserButton.SetHeight(this.buttonHeight);
            this.openBrowserButton.SetMaxHeight(this.buttonHeight);

            this.openBrowserButton.Click += this.OpenBrowserButton_Click;
            innerContent.AddView(this.openBrowserButton);

            //create spacing below the button
            viewSpacing = new View(this.Activity);
            viewSpacing.LayoutParameters = new ViewGroup.MarginLayoutParams(20, this.defaultPadding);
            innerContent.AddView(viewSpacing);

            // add inner content to content layout
            contentLayout.AddView(innerContent);

            // create blue border above footer
            viewSpacing = new View(this.Activity);
            // Added to contentLayout rather than innerContent, so the border runs edge to edge
            // without the inner padding; its height is 3 dp passed through
            // Platform.ConvertDpToPixel.
            viewSpacing.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, Platform.ConvertDpToPixel(3));
            viewSpacing.SetBackgroundColor(Color.ParseColor("#0090BF"));
            contentLayout.AddView(viewSpacing);


            // footer
            RelativeLayout footerLayout = new RelativeLayout(this.Activity);
            // The footer is a RelativeLayout, so each child is placed by its own rules rather than
            // stacked.
            footerLayout.LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            footerLayout.SetBackgroundColor(Color.Black);
            contentLayout.AddView(footerLayout);

            //add bririfen logo footer view
            RelativeLayout.LayoutParams footerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // The first footer logo is aligned top right at full width; with FitCenter and
            // adjusted view bounds its height follows the drawable's aspect ratio.
            footerLayoutParams.AddRule(LayoutRules.AlignParentTop);
            footerLayoutParams.AddRule(LayoutRules.AlignParentRight);

            image = new ImageView(this.Activity);
            image.LayoutParameters = footerLayoutParams;
            image.SetImageResource(Resource.Drawable.logo_bririfen);
            image.SetScaleType(ImageView.ScaleType.FitCenter);
            image.SetAdjustViewBounds(true);

            footerLayout.AddView(image);

            //add youth logo footer view
            footerLayoutParams = new RelativeLayout.LayoutParams(Platform.ConvertDpToPixel(222), Platform.ConvertDpToPixel(33));
            // The second logo has a fixed 222 by 33 dp box centered in the footer; CenterCrop
            // fills the box inside the vertical padding and crops what overflows.
            footerLayoutParams.AddRule(LayoutRules.CenterInParent);

            image = new ImageView(this.Activity);
            image.LayoutParameters = footerLayoutParams;
            image.SetPadding(0, this.defaultPadding, 0, this.defaultPadding);
            image.SetImageResource(Resource.Drawable.logo_youth);
            image.SetScaleType(ImageView.ScaleType.CenterCrop);
            footerLayout.AddView(image);

            //add copyright footer view
            footerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            footerLayoutParams.AddRule(LayoutRules.AlignParentBottom);

            textView = new TextView(this.Activity);
            textView.LayoutParameters = footerLayoutParams;
            textView.SetTextSize(Android.Util.ComplexUnitType.Dip, this.fontSizeTiny);
            textView.SetTextColor(Color.ParseColor("#FFFFFF"));
            textView.SetPadding(0, 0, 0, (int)(0.5 * this.defaultPadding));
            textView.SetSingleLine(true);
            textView.Gravity = GravityFlags.CenterHorizontal;
            textView.Text = LocalizedString.GetString("Copyright");
            footerLayout.AddView(textView);

            // contentLayout is the scroll view's single child, the only child a ScrollView
            // accepts.
            scrollview.AddView(contentLayout);
            return scrollview;
        }

        public override void OnDestroyView()
        {
            // The null checks cover a view whose buttons were never created; each handler is
            // removed from the very button it was added to, including the privacy button kept in
            // openPrivacyButton.
            if(this.sendMailButton != null)
            {
                this.sendMailButton.Click -= this.SendMailButton_Click;
            }

            if(this.openBrowserButton != null)
            {
                this.openBrowserButton.Click -= this.OpenBrowserButton_Click;
            }

            if(this.openPrivacyButton != null)
            {
                this.openPrivacyButton.Click -= this.OpenPrivacyButton_Click;
            }


            // The view model is disposed only after the handlers are removed, so no click can
            // reach it; OnCreateView makes a new one if the view is built again.
            this.viewModel.Dispose();
            this.viewModel = null;
            base.OnDestroyView();
        }

        private void SendMailButton_Click(object sender, System.EventArgs e)
        {
            // ActionSend with ExtraEmail fills the recipient list, and ExtraEmail takes a string
            // array even for a single address.
            Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionSend);
            intent.PutExtra(Android.Content.Intent.ExtraEmail, new string[] { this.viewModel.Bririfen_MailAddress });
            // The subject comes from an Android string resource, unlike the other texts, which go
            // through LocalizedString.
            intent.PutExtra(Android.Content.Intent.ExtraSubject, this.Activity.Resources.GetString(Resource.String.mail_subject_about));
            // The message/rfc822 MIME type limits the chooser to apps that handle email messages;
            // CreateChooser shows the picker even when a default app is set.
            intent.SetType("message/rfc822");
            this.Activity.StartActivity(Android.Content.Intent.CreateChooser(intent, LocalizedString.GetString("ChooseMailClient")));
        }

        private void OpenBrowserButton_Click(object sender, EventArgs e)
        {
            // The website address from the view model is parsed into a URI and sent with
            // ActionView, so any app able to display it can be picked in the chooser.
            Android.Net.Uri uri = Android.Net.Uri.Parse(this.viewModel.Bririfen_URL);
            Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
            this.Activity.StartActivity(Android.Content.Intent.CreateChooser(intent, LocalizedString.GetString("ChooseBrowser")));
        }

        private void OpenPrivacyButton_Click(object sender, EventArgs e)
        {
            // The privacy document opens only when CrossConnectivity reports a connection; when
            // offline, a long toast is shown instead.
            if (CrossConnectivity.Current.IsConnected)
            {
                // Uses the fragment's StartActivity with the application context and passes the
                // view model's privacy URL in the "documentPath" extra of WFPDFActivity.
                this.StartActivity(new Android.Content.Intent(Android.App.Application.Context, typeof(WFPDFActivity)).PutExtra("documentPath", this.viewModel.Bririfen_Privacy_URL));
            }
            else
            {
                Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true, ToastLength.Long);
            }
        }
    }
}
