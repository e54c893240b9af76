/*
 * Holds the chevron, icon and title views of one settings row. Each tap passes the row's current
 * position to a callback supplied by the caller.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class DeviceSettingsListItemViewHolder : RecyclerView.ViewHolder
    {
        public ImageView ChevronImageView { get; private set; }
        public ImageView ImageView { get; private set; }
        public TextView TitleTextView { get; private set; }

        public DeviceSettingsListItemViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            ChevronImageView = itemView.FindViewById<ImageView>(Resource.Id.chevronImageView);
            ImageView = itemView.FindViewById<ImageView>(Resource.Id.settingsImageView);
            TitleTextView = itemView.FindViewById<TextView>(Resource.Id.settingsTitleTextView);

            // The position is read at click time, so it stays correct after rows move.
            itemView.Click += (sender, e) => listener(LayoutPosition);
        }
    }
}
