using Android.Support.V7.Widget;
using Android.Views;

namespace vkmusic
{
    /// <summary>
    /// Base of the list screens: the list view and the activity's loading bar, which the loaders
    /// show and hide from any thread.
    /// </summary>
    public class ListFragment : Android.Support.V4.App.Fragment
    {
        protected RecyclerView listView;

        public void UpdateProgressBarShow() => UpdateProgressBar(ViewStates.Visible);

        public void UpdateProgressBarHide() => UpdateProgressBar(ViewStates.Gone);

        private void UpdateProgressBar(ViewStates state)
        {
            // Once the fragment has left its activity there is no bar to change.
            var activity = Activity;
            activity?.RunOnUiThread(() => activity.FindViewById(Resource.Id.loadingProgressBar).Visibility = state);
        }
    }

    /// <summary>Request codes of the activities that the screens start for a result.</summary>
    public enum Activities
    {
        LoginActivityId = 1
    }

    /// <summary>The kinds of rows of the track lists.</summary>
    public enum ViewType
    {
        Audio = 0
    }
}
