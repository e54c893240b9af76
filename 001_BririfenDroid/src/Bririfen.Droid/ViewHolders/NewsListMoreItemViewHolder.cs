/*
 * Holds the single button of one list row, found by id in the item view, for the adapter to
 * configure.
 */
using System;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.ViewHolders
{
    public class NewsListMoreItemViewHolder : RecyclerView.ViewHolder
    {
        public AppCompatButton MoreNewsButton { get; private set; }

        public NewsListMoreItemViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            // inject all elements to the view at once 
            MoreNewsButton = itemView.FindViewById<AppCompatButton>(Resource.Id.moreNewsButton);
        }
    }
}
