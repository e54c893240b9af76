/*
 * Shows a list of GATT characteristic values in a RecyclerView, one row per entry, inflated from
 * the dashboard_listitem layout. Each row shows the characteristic name, its current value and a
 * notify icon that appears only while that entry is notifying.
 */
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Bririfen.SharedLib.Models;

namespace Bririfen.Droid.Adapters
{
    public class DashboardListAdapter : RecyclerView.Adapter
    {
        #region Private Fields
        /// <summary>
        /// The caller's list instance is stored, not copied. ItemCount and OnBindViewHolder both
        /// index it directly, so changes the caller makes to it show up the next time rows are
        /// bound.
        /// </summary>
        private List<GATTCharacteristicCellValue> items;
        #endregion

        #region Constructors

        public DashboardListAdapter(List<GATTCharacteristicCellValue> items)
        {
            this.items = items;
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolders.DashboardListItemViewHolder(
                LayoutInflater.From(parent.Context).Inflate(Resource.Layout.dashboard_listitem, parent, false));
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // OnCreateViewHolder builds only DashboardListItemViewHolder, so this cast matches
            // every holder the RecyclerView passes back here.
            ViewHolders.DashboardListItemViewHolder viewHolder = holder as ViewHolders.DashboardListItemViewHolder;
            // Set notify image
            if (items[position].IsNotifying)
            {
                viewHolder.NotifyImageView.Visibility = ViewStates.Visible;
            }
            else
            {
                // Rows are recycled, so both branches are needed; otherwise a reused row would
                // keep the previous item's icon state. Gone also removes the icon's space from the
                // layout.
                viewHolder.NotifyImageView.Visibility = ViewStates.Gone;
            }

            viewHolder.DashboardParameterTextView.Text = items[position].Characteristic;
            // Text colours are set again on every bind, so recycled rows always get these colours.
            viewHolder.DashboardParameterTextView.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            viewHolder.DashboardValueTextView.Text = items[position].CurrentValue;
            viewHolder.DashboardValueTextView.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
        }

        public override int ItemCount
        {
            get { return items.Count; }
        }
        #endregion
    }
}
