/*
 * Holds the image, title and description views of one device row. Each tap passes the row's
 * current position to a callback supplied by the caller.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class DeviceListItemViewHolder : RecyclerView.ViewHolder
    {
        public ImageView ImageView { get; private set; }
        public TextView TitleTextView { get; private set; }
        public TextView DescriptionTextView { get; private set; }

        public DeviceListItemViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            ImageView = itemView.FindViewById<ImageView>(Resource.Id.deviceImageView);
            TitleTextView = itemView.FindViewById<TextView>(Resource.Id.deviceTitleTextView);
            // DescriptionTextView is bound to the soldTextView id.
            DescriptionTextView = itemView.FindViewById<TextView>(Resource.Id.soldTextView);

            // LayoutPosition is read when the click happens, not when the holder is created.
            itemView.Click += (sender, e) => listener(LayoutPosition);
        }
    }
}
