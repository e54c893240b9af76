/*
 * Plays, in a full-screen activity, the video whose address the shared news service holds for its
 * current entry: the view is looked up once on creation, the address is set and playback started
 * on each resume, and playback stops on each pause.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using Bririfen.SharedLib.Services;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Rotation and screen size changes don't recreate the activity, so OnCreate does not run again
    /// for them.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = false)]
    public class WFVideoActivity : AppCompatActivity
    {
        private VideoView videoView;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.WFVideo);
            this.videoView = FindViewById<VideoView>(Resource.Id.videoView);
        }

        // the player is released in OnPause: set the video again each time the screen comes back
        protected override void OnResume()
        {
            base.OnResume();
            this.videoView.SetVideoURI(Android.Net.Uri.Parse(NewsService.Instance().CurrentNewsEntry.YouTubeVideoURL));
            this.videoView.Start();
        }

        protected override void OnPause()
        {
            this.videoView.StopPlayback();
            base.OnPause();
        }
    }
}
