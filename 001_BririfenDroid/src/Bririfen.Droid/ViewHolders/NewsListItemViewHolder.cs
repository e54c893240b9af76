/*
 * Holds the image, timestamp, title, description and unread-indicator views of one news row. Each
 * tap passes the row's current position to a callback supplied by the caller.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class NewsListItemViewHolder : RecyclerView.ViewHolder
    {
        public ImageView ImageView { get; private set; }
        public TextView TimeStampTextView { get; private set; }
        public TextView TitleTextView { get; private set; }
        public TextView DescriptionTextView { get; private set; }

        public View UnReadNewsView { get; private set; }

        public NewsListItemViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            // inject all elements to the view at once 
            ImageView = itemView.FindViewById<ImageView>(Resource.Id.newsImageView);
            TimeStampTextView = itemView.FindViewById<TextView>(Resource.Id.timestampTextView);
            TitleTextView = itemView.FindViewById<TextView>(Resource.Id.titleTextView);
            DescriptionTextView = itemView.FindViewById<TextView>(Resource.Id.descriptionTextView);
            // The property is typed as a plain View, so any widget class placed in the layout
            // under that id can be found.
            UnReadNewsView = itemView.FindViewById<View>(Resource.Id.unReadNewsView);

            // LayoutPosition is read on each click, so the reported index follows the row's
            // current place in the list.
            itemView.Click += (sender, e) => listener(LayoutPosition);
        }
    }
}
