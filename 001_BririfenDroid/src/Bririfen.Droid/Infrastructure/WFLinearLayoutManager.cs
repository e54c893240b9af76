using Android.Content;
using AndroidX.RecyclerView.Widget;

namespace Bririfen.Droid.Infrastructure
{
    /// <summary>
    /// Linear layout manager for lists whose items change while scanning.
    /// </summary>
    public class WFLinearLayoutManager : LinearLayoutManager
    {
        public WFLinearLayoutManager(Context context) : base(context)
        {
        }

        public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state)
        {
            try
            {
                base.OnLayoutChildren(recycler, state);
            }
            catch (Java.Lang.IndexOutOfBoundsException)
            {
                // the list changed during the layout; its change notification lays it out again
            }
        }
    }
}
