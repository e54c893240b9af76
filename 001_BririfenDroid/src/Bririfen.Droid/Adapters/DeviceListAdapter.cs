/*
 * Shows a list of device configurations in a RecyclerView, one row per device, inflated from the
 * devicelist_listitem layout. Each row gets an image chosen by device type, the device's display
 * name, and the last group of its UUID written as colon-separated pairs. Each view holder is given
 * OnClick as its callback, and OnClick raises ItemClick with the tapped row's position.
 * Subscribers can use that position to index the same list the adapter was given.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Bririfen.SharedLib.Interfaces;

namespace Bririfen.Droid.Adapters
{
    public class DeviceListAdapter : RecyclerView.Adapter
    {
        #region Private Fields
        private List<IWFDeviceConfig> deviceList;
        private FragmentActivity context;
        #endregion

        #region Events
        /// <summary>
        /// The int argument is the row position the view holder reports, which is an index into
        /// deviceList.
        /// </summary>
        public event EventHandler<int> ItemClick;
        #endregion

        #region Constructors

        public DeviceListAdapter(List<IWFDeviceConfig> deviceList, FragmentActivity context)
        {
            this.deviceList = deviceList;
            this.context = context;
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolders.DeviceListItemViewHolder(
                LayoutInflater.From(parent.Context).Inflate(Resource.Layout.devicelist_listitem, parent, false), OnClick);
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ViewHolders.DeviceListItemViewHolder viewHolder = holder as ViewHolders.DeviceListItemViewHolder;
            // The type is compared in lower case, so "PD3" and "pd3" give the same image. Any type
            // other than pd3 or pd3s, or a missing type, uses the fallback bitmap.
            if (deviceList[position].Device != null && deviceList[position].Device.DeviceType != null &&
                deviceList[position].Device.DeviceType.ToLower() == "pd3")
            {
                viewHolder.ImageView.SetImageResource(Resource.Drawable.PD3);
            }
            else if (deviceList[position].Device != null && deviceList[position].Device.DeviceType != null &&
                deviceList[position].Device.DeviceType.ToLower() == "pd3s")
            {
                viewHolder.ImageView.SetImageResource(Resource.Drawable.PD3S);
            }
            else
            {
                viewHolder.ImageView.SetImageBitmap(BitmapFactory.DecodeFile("placeholder.jpg"));
            }

            // Format "D" writes 32 hex digits in hyphenated groups of 8-4-4-4-12. Taking the text
            // after the last hyphen keeps the final 12 digits, for example "...-a1b2c3d4e5f6"
            // becomes "A1B2C3D4E5F6".
            var uuid = deviceList[position].Device.Uuid.ToString("D");
            uuid = uuid.Substring(uuid.LastIndexOf("-") + 1).ToUpper();

            string uuidString = string.Empty;

            var count = 0;
            // A colon goes after every second character except the last, so "A1B2C3D4E5F6" becomes
            // "A1:B2:C3:D4:E5:F6". An odd length leaves a single trailing character.
            for (int i = 0; i <= uuid.Length - 1; i++)
            {
                uuidString += uuid[i];
                count++;
                if (count == 2 && i < uuid.Length - 1)
                {
                    uuidString += ":";
                    count = 0;
                }
            }

            viewHolder.TitleTextView.Text = deviceList[position].Device.DisplayName;
            viewHolder.TitleTextView.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            viewHolder.DescriptionTextView.Text = uuidString;
            viewHolder.DescriptionTextView.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
        }

        public override int ItemCount
        {
            get { return deviceList.Count; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The view holder calls this with the position it reports, and the method passes it on to
        /// every ItemClick subscriber. With no subscribers the click is ignored.
        /// </summary>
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
