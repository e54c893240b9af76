/*
 * Fills the device settings screen's RecyclerView with one list row per Generic item, taking the
 * title from Master and the icon from the item's Icon string. The icon is resolved by reflection:
 * Icon is treated as a field name on Resource.Drawable, whose integer value is the drawable
 * resource id, and the loaded drawable is tinted before display. Chevron visibility follows the
 * owning fragment's IsDeviceDisabled, and row taps travel from the view holder through OnClick to
 * ItemClick as a position.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.RecyclerView.Widget;
using Bririfen.Droid.Fragments;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Interfaces;
using AndroidX.Core.Graphics;
using Android.Content.Res;

namespace Bririfen.Droid.Adapters
{
    public class DeviceSettingsListAdapter : RecyclerView.Adapter
    {
        #region Private Fields
        private List<Bririfen.SharedLib.Models.Generic> items;
        private FragmentActivity context;
        /// <summary>
        /// Queried on every bind for IsDeviceDisabled, so the chevrons reflect the device state at
        /// the time each row is bound.
        /// </summary>
        private WFDeviceSettingsFragment fragment;
        #endregion

        #region Events
        public event EventHandler<int> ItemClick;
        #endregion

        #region Constructors

        public DeviceSettingsListAdapter(List<Bririfen.SharedLib.Models.Generic> items, FragmentActivity context, WFDeviceSettingsFragment fragment)
        {
            this.items = items;
            this.context = context;
            this.fragment = fragment;
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolders.DeviceSettingsListItemViewHolder(
                LayoutInflater.From(parent.Context).Inflate(Resource.Layout.genericlist_listitem, parent, false), OnClick);
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ViewHolders.DeviceSettingsListItemViewHolder viewHolder = holder as ViewHolders.DeviceSettingsListItemViewHolder;
            viewHolder.ImageView.SetImageBitmap(BitmapFactory.DecodeFile("placeholder.jpg"));
            viewHolder.TitleTextView.Text = items[position].Master;
            // Icon must match a field name on Resource.Drawable exactly; for example "config_save"
            // resolves Resource.Drawable.config_save, and its static value is the id passed to
            // GetDrawable.
            using (Drawable drawable = ResourcesCompat.GetDrawable(context.Resources, (int)typeof(Resource.Drawable).GetField(items[position].Icon).GetValue(null), null))
            {
                // SrcAtop paints the color only where the icon already has opaque pixels, so the
                // shape stays and only its color changes.
                drawable.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#0090BF"), BlendModeCompat.SrcAtop));
                viewHolder.ImageView.SetImageDrawable(drawable);
            }

            // Unlike the characteristic list, this screen uses no per-item flags: every row shows
            // a chevron when the device counts as disabled, and none do otherwise.
            if (fragment.IsDeviceDisabled)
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
