/*
 * Looks up the parameter text, value text and notify image views of one dashboard row once, so the
 * adapter can fill them directly. Unlike most holders here, it takes no click callback.
 */
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class DashboardListItemViewHolder : RecyclerView.ViewHolder
    {
        public ImageView NotifyImageView { get; private set; }
        public TextView DashboardParameterTextView { get; private set; }
        public TextView DashboardValueTextView { get; private set; }

        public DashboardListItemViewHolder(View itemView) : base(itemView)
        {
            // inject all elements to the view at once 
            DashboardParameterTextView = itemView.FindViewById<TextView>(Resource.Id.dashboardParameterTextView);
            DashboardValueTextView = itemView.FindViewById<TextView>(Resource.Id.dashboardValueTextView);
            NotifyImageView = itemView.FindViewById<ImageView>(Resource.Id.notifyImageView);
        }
    }
}
