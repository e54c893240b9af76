/*
 * Binds a list of GATT characteristic cell values to the rows of a RecyclerView, one inflated
 * dashboard cell per item. OnCreateViewHolder hands each view holder the private OnClick callback,
 * so a tap comes back as a row position and is raised again as ItemClick for whoever subscribed.
 * OnBindViewHolder writes the characteristic name and current value, then shows or hides the row's
 * chevron based on the item's lock, block and always-editable flags combined with the hosting
 * activity's device state.
 */
using System;
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Bririfen.SharedLib.Models;

namespace Bririfen.Droid.Adapters
{
    public class CharacteristicListAdapter : RecyclerView.Adapter
    {
        #region Private Fields
        private List<GATTCharacteristicCellValue> items;
        /// <summary>
        /// Must be an activity that implements Interfaces.IEditValue, because OnBindViewHolder
        /// casts it to that interface on every bind.
        /// </summary>
        private AppCompatActivity context;
        #endregion

        #region Events
        /// <summary>
        /// Raised with the adapter position of the tapped row; the position indexes the same list
        /// passed to the constructor.
        /// </summary>
        public event EventHandler<int> ItemClick;
        #endregion

        #region Constructors

        public CharacteristicListAdapter(List<GATTCharacteristicCellValue> items, AppCompatActivity context)
        {
            this.items = items;
            this.context = context;
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolders.CharacteristicItemViewHolder(
                LayoutInflater.From(parent.Context).Inflate(Resource.Layout.dashboard_cell, parent, false), OnClick);
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ViewHolders.CharacteristicItemViewHolder viewHolder = holder as ViewHolders.CharacteristicItemViewHolder;
            
            viewHolder.CharacteristicTextView.Text = items[position].Characteristic;
            viewHolder.CharacteristicTextView.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            viewHolder.ValueTextView.Text = items[position].CurrentValue;
            viewHolder.ValueTextView.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));

            // && binds tighter than ||, so this reads (disabled && not locked && not blocked) ||
            // always editable. Example: device disabled, item unlocked and unblocked gives a
            // visible chevron; device enabled but IsAlwaysEditable true also gives a visible
            // chevron; device disabled but item locked gives Gone.
            if ((context as Interfaces.IEditValue).IsDeviceDisabled && (!items[position].IsLocked && !items[position].IsBlocked) || items[position].IsAlwaysEditable)
            {
                viewHolder.ChevronImageView.Visibility = ViewStates.Visible;
            }
            else
            {
                viewHolder.ChevronImageView.Visibility = ViewStates.Gone;
            }
        }

        public override int ItemCount
        {
            // Reads the live list, so items added to or removed from that list outside the adapter
            // show up only after the adapter is notified.
            get { return items.Count; }
        }
        #endregion

        #region Private Methods
        void OnClick(int position)
        {
            // Call all the handlers subscribed
            if (ItemClick != null)
            {
                ItemClick(this, position);
            }
        }
        #endregion
    }
}
