/*
 * Shows a news list from WFNewsViewModel in a RecyclerView built in code, with a toolbar refresh
 * action. OnCreateView builds the layout and an adapter over newsList. OnViewCreated subscribes to
 * the view model and requests news on a background task. OnDestroyView unsubscribes, disposes the
 * view model and sets it to null, which the change handler checks for. The handler copies NewsList
 * into newsList and appends an empty News row. Tapping that last row opens the site URL in a
 * browser; other rows open the detail activity through NewsService's CurrentNewsEntry. NewsState
 * changes show toasts and, on error with no rows, a no-internet message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;
using AndroidX.RecyclerView.Widget;
using Plugin.Connectivity;
using Bririfen.Droid.Activities;
using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;
using Application = Android.App.Application;
using Resource = Bririfen.Droid.Resource;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Bririfen.Droid.Fragments
{
    public class WFNewsFragment : WFFragmentBase
    {
        RecyclerView recyclerView;
        RecyclerView.LayoutManager layoutManager;
        NewsListAdapter adapter;
        TextView noInternetTextView;

        /// <summary>
        /// The list given to the adapter; the handler clears and refills it in place, then notifies
        /// the adapter.
        /// </summary>
        List<News> newsList;
        WFNewsViewModel viewModel;

        public WFNewsFragment()
        {
            newsList = new List<News>();
            viewModel = new WFNewsViewModel();
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            HasOptionsMenu = true;
            // OnDestroyView sets the view model to null, so a recreated view gets a fresh one here
            // instead of the one from the constructor.
            viewModel = viewModel ?? new WFNewsViewModel();

            RelativeLayout rootLayout = new RelativeLayout(Activity);
            rootLayout.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            rootLayout.SetBackgroundColor(Color.White);

            // Hidden until a NewsError arrives while no rows are loaded.
            noInternetTextView = new TextView(Activity);
            noInternetTextView.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            noInternetTextView.SetTextSize(ComplexUnitType.Dip, fontSizeRegular);
            noInternetTextView.SetTextColor(Color.ParseColor("#AC162C"));
            noInternetTextView.SetPadding(defaultPadding, defaultPadding, defaultPadding, defaultPadding);
            noInternetTextView.SetSingleLine(false);
            noInternetTextView.Gravity = GravityFlags.Left;
            noInternetTextView.Text = LocalizedString.GetString("NewsNeedInternet");
            noInternetTextView.Visibility = ViewStates.Gone;
            rootLayout.AddView(noInternetTextView);

            // Both views fill the parent, so whichever of the two is visible takes the whole
            // screen; the change handler toggles them.
            recyclerView = new RecyclerView(Activity);
            recyclerView.LayoutParameters = new RecyclerView.LayoutParams(RecyclerView.LayoutParams.MatchParent, RecyclerView.LayoutParams.MatchParent);
            recyclerView.HorizontalScrollBarEnabled = false;
            recyclerView.VerticalScrollBarEnabled = false;
            recyclerView.NestedScrollingEnabled = false;
            recyclerView.SetBackgroundColor(Color.White);

            adapter = new NewsListAdapter(newsList, Activity);
            // Removed again in OnDestroyView.
            adapter.ItemClick += OnItemClick;

            recyclerView.SetAdapter(adapter);
            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            rootLayout.AddView(recyclerView);

            return rootLayout;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Subscribing and the first request run on the thread pool; the handler moves its work
            // to the UI thread. The call passes false here and true from the refresh action.
            Task.Factory.StartNew(() =>
            {
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
                viewModel.GetNewsAsync(false);
            });
        }

        public override void OnDestroyView()
        {
            if (adapter != null)
            {
                adapter.ItemClick -= OnItemClick;
            }

            // Unsubscribe before disposing. The null set afterwards lets handler calls already
            // queued see the view model is gone and return.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.Dispose();
            viewModel = null;

            base.OnDestroyView();
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Clearing first keeps repeated menu creation from adding the refresh item twice.
            menu.Clear();
            var refreshTitle = new SpannableString(LocalizedString.GetString("RefreshWAGNews"));
            // The span covers the whole title, making it white.
            refreshTitle.SetSpan(new ForegroundColorSpan(Color.ParseColor("#FFFFFF")), 0, refreshTitle.Length(), 0);

#pragma warning disable 168
#pragma warning disable CS0618 // Typ oder Member ist veraltet
            using (var drawableItem = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.refresh, null))
            {
                drawableItem.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));

                // Item id 4711 is matched in OnOptionsItemSelected, so the two values must stay
                // equal. ShowAsAction.Always keeps the item in the toolbar.
                var customMenu = menu.Add(0, 4711, 1, refreshTitle)
                    .SetIcon(drawableItem)
                    .SetShowAsAction(ShowAsAction.Always);
            }
#pragma warning restore CS0618 // Typ oder Member ist veraltet
#pragma warning restore 168
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == 4711)
            {
                RefreshNews();
                // Returning true marks the selection as handled, so the base class is not asked.
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void RefreshNews()
        {
            Task.Factory.StartNew(() =>
            {
                viewModel.GetNewsAsync(true);
            });
        }

        /// <summary>
        /// The last position is the empty placeholder row added by the change handler. For example,
        /// with 3 news items there are 4 rows, and position 3 opens viewModel.Bririfen_URL through
        /// a browser chooser.
        /// </summary>
        private void OnItemClick(object sender, int position)
        {
            try
            {
                if (position == newsList.Count - 1)
                {
                    Uri uri = Android.Net.Uri.Parse(viewModel.Bririfen_URL);
                    var intent = new Intent(Intent.ActionView, uri);
                    Activity.StartActivity(Intent.CreateChooser(intent, LocalizedString.GetString("ChooseBrowser")));
                }
                else
                {
                    // Details open only with a connection; otherwise a toast is shown and the row
                    // is not marked read.
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // IsUnread is taken before the row is marked read, so the detail view gets
                        // the row's earlier unread state.
                        NewsService.Instance().CurrentNewsEntry = new WFNews()
                        {
                            NewsUid = newsList.ElementAt(position).NewsUid,
                            Title = newsList.ElementAt(position).Title,
                            TimeStamp = newsList.ElementAt(position).TimeStamp,
                            IsUnread = !newsList.ElementAt(position).IsRead
                        };
                        if (!newsList.ElementAt(position).IsRead)
                        {
                            newsList.ElementAt(position).IsRead = true;
                            // Redraws just this row in its read style.
                            adapter.NotifyItemChanged(position);
                        }
                        Context.StartActivity(new Intent(Application.Context, typeof(WFNewsDetailActivity)));
                    }
                    else
                    {
                        Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true);
                    }
                }
            }
            catch
            {
                // Any exception while handling the tap ends in this "not supported" toast.
                Toaster.ShowToast(LocalizedString.GetString("NotSupportedByDevice"), true);
            }
        }

        void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Checked here and again inside the posted lambda, because OnDestroyView may set the
            // view model to null between the two.
            if (viewModel == null)
            {
                return;
            }

            Activity.RunOnUiThread(() =>
            {
                if (viewModel == null)
                {
                    return;
                }

                if (e.PropertyName == "IsConnected")
                {
                    // A connection change triggers a forced refresh only when nothing has been
                    // loaded yet.
                    if (newsList.Count == 0)
                    {
                        RefreshNews();
                    }
                }

                if (e.PropertyName == "NewsList")
                {
                    var list = viewModel.NewsList;
                    if (list != null)
                    {
                        // A null or empty list leaves the current rows untouched.
                        if (list.Count() > 0)
                        {
                            newsList.Clear();
                            foreach (var item in list)
                            {
                                newsList.Add(item);
                            }

                            if (newsList.Count > 0)
                            {
                                // The placeholder row goes last, so the row count is the news
                                // count plus one.
                                newsList.Add(new News());
                            }

                            noInternetTextView.Visibility = ViewStates.Gone;
                            recyclerView.Visibility = ViewStates.Visible;
                            // The whole list was replaced, so the adapter is told to rebind
                            // everything.
                            adapter.NotifyDataSetChanged();
                        }
                    }
                }

                if (e.PropertyName == "NewsState")
                {
                    if (viewModel.NewsState == Bririfen.SharedLib.Enums.ENewsState.WeGotNews)
                    {
                        Toaster.ShowToast(LocalizedString.GetString("NewNews"));
                    }

                    if (viewModel.NewsState == Bririfen.SharedLib.Enums.ENewsState.UpToDate)
                    {
                        Toaster.ShowToast(LocalizedString.GetString("NewUpToDate"));
                    }

                    if (viewModel.NewsState == Bririfen.SharedLib.Enums.ENewsState.NewsError)
                    {
                        Toaster.ShowToast(LocalizedString.GetString("NewsError"), true);

                        // On error, news already shown stays visible; the message replaces the
                        // list only when there are no rows.
                        if (newsList.Count == 0)
                        {
                            noInternetTextView.Visibility = ViewStates.Visible;
                            recyclerView.Visibility = ViewStates.Gone;
                        }
                    }
                }
            });
        }
    }
}
