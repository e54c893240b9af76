/*
 * Holds the chevron, characteristic and value views of one list row for the adapter to fill. Each
 * tap passes the row's position to a callback supplied by the caller.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class CharacteristicItemViewHolder : RecyclerView.ViewHolder
    {
        public ImageView ChevronImageView { get; private set; }
        public TextView CharacteristicTextView { get; private set; }
        public TextView ValueTextView { get; private set; }

        public CharacteristicItemViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            ChevronImageView = itemView.FindViewById<ImageView>(Resource.Id.chevronImageView);
            CharacteristicTextView = itemView.FindViewById<TextView>(Resource.Id.characteristicTextView);
            ValueTextView = itemView.FindViewById<TextView>(Resource.Id.valueTextView);

            // LayoutPosition is read at click time, so the index matches where the row is when it
            // is tapped.
            itemView.Click += (sender, e) => listener(LayoutPosition);
        }
    }
}
