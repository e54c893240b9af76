/*
 * Adapts a list of News items for a RecyclerView. The last position is a "more news" button row;
 * every other position is a news row with a thumbnail, date, title, content and an unread marker.
 * The row's view type picks the holder class in OnCreateViewHolder, and OnBindViewHolder fills it
 * by checking the holder's type. Taps on news rows and on the more button are both raised through
 * ItemClick with a position.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Bririfen.Droid.Infrastructure;
using Bririfen.Droid.Services;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;

namespace Bririfen.Droid.Adapters
{
	public class NewsListAdapter : RecyclerView.Adapter
	{
		public event EventHandler<int> ItemClick;

		List<News> newsList;
		FragmentActivity context;

		public NewsListAdapter(List<News> newsList, FragmentActivity context)
		{
			this.newsList = newsList;
			this.context = context;
		}
        
		/// <summary>
		/// Type 1 gets the news item holder wired to OnClick. Any other type, which GetItemViewType
		/// gives only to the last position, gets the more-item holder with no click callback.
		/// </summary>
		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			if (viewType == 1)
			{
				return new ViewHolders.NewsListItemViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.viewprototype_newslistitem, parent, false), OnClick);
			}
			else
			{
				return new ViewHolders.NewsListMoreItemViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.viewprototype_newslistmoreitem, parent, false), null);
			}
		}

		public override async void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is ViewHolders.NewsListMoreItemViewHolder)
			{
				var vhMore = holder as ViewHolders.NewsListMoreItemViewHolder;

				vhMore.MoreNewsButton.Text = LocalizedString.GetString("MoreNews");
				vhMore.MoreNewsButton.Gravity = GravityFlags.Center;

				vhMore.MoreNewsButton.SetTextColor(Color.ParseColor("#FFFFFF"));
				vhMore.MoreNewsButton.SetBackgroundResource(Resource.Drawable.primary_button_background_rounded_small);

				vhMore.MoreNewsButton.SetTextSize(ComplexUnitType.Sp, 15f);

				vhMore.MoreNewsButton.SetPadding(Platform.ConvertDpToPixel(20f), 0, Platform.ConvertDpToPixel(20f), 0);
				vhMore.MoreNewsButton.SetMinimumHeight(Platform.ConvertDpToPixel(44f));
				vhMore.MoreNewsButton.SetMinHeight(Platform.ConvertDpToPixel(44f));
				vhMore.MoreNewsButton.SetHeight(Platform.ConvertDpToPixel(44f));
				vhMore.MoreNewsButton.SetMaxHeight(Platform.ConvertDpToPixel(44f));

				// A recycled holder can be bound more than once, so the handler is removed before
				// it is added; this keeps a single subscription.
				vhMore.MoreNewsButton.Click -= MoreNewsButton_Click;
				vhMore.MoreNewsButton.Click += MoreNewsButton_Click;
			}

			if (holder is ViewHolders.NewsListItemViewHolder)
			{
				var vh = holder as ViewHolders.NewsListItemViewHolder;
				
				if (newsList[position].ThumbnailURL != null)
				{
					// The thumbnail is loaded into the holder's ImageView by ImageLoaderService
					// when a URL is present. Otherwise a placeholder bitmap is decoded from file.
					await Task.Factory.StartNew(async () => await ImageLoaderService.LoadImageToViewNoRoundingAsync(newsList[position].ThumbnailURL, vh.ImageView, true, false));
				}
				else
				{
					vh.ImageView.SetImageBitmap(BitmapFactory.DecodeFile("placeholder.jpg"));
				}

				// Only the date part of the timestamp is shown, as a short date string.
				vh.TimeStampTextView.Text = newsList[position].TimeStamp.Date.ToShortDateString();
				vh.TimeStampTextView.SetTextColor(Color.ParseColor("#0090BF"));

				vh.TitleTextView.Text = newsList[position].Title;

				vh.DescriptionTextView.Text = newsList[position].Content;

				if (newsList[position].IsRead)
					vh.UnReadNewsView.Visibility = ViewStates.Gone;
				else
					vh.UnReadNewsView.Visibility = ViewStates.Visible;
			}
		}

		private void MoreNewsButton_Click(object sender, EventArgs e)
		{
			// The more button reports the last index, which is the slot the button row takes up.
			ItemClick(this, newsList.Count - 1);
		}


		public override int ItemCount
		{
			get { return newsList.Count; }
		}

		/// <summary>
		/// Only the last index gets a type other than 1, so its News entry is shown as the more
		/// button and not as a news row.
		/// </summary>
		public override int GetItemViewType(int position)
		{
			if (position == (newsList.Count - 1))
				return 42;
			else
				return 1;
		}

		void OnClick(int position)
		{
			if (ItemClick != null)
				ItemClick(this, position);
		}
	}
}
