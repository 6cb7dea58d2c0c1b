/*
 * Lists the signed-in user's friends with name and photo and opens a friend's audio screen on tap.
 * ObjectListFragment calls CreateTaskGetObjects to start each load on a worker thread. GetFriends
 * reads one batch from the API at OffsetObjects, appends it on the UI thread and advances the
 * offset. Each task gets a fresh cancellation token, and the callback drops its rows when that
 * token has been cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Views;

namespace vkmusic
{
    /// <summary>
    /// Lists the friends of the signed-in user and opens a friend's audio on tap; paging state,
    /// list and adapter come from ObjectListFragment.
    /// </summary>
    public class FriendsFragment : ObjectListFragment
    {
        public static FriendsFragment newInstance(string access_token, string secret, string id_user)
        {
            var args = new Bundle();
            args.PutString("access_token", access_token);
            args.PutString("secret", secret);
            args.PutString("id_user", id_user);
            return new FriendsFragment { Arguments = args };
        }

        /// <summary>Runs on a worker thread started by CreateTaskGetObjects; the list changes on the UI thread.</summary>
        private void GetFriends(bool refresh, CancellationToken cancellationToken)
        {
            var newData = new List<ObjectItem>();
            UpdateProgressBarShow();
            try
            {
                // Asks for up to 1000 friends per call with the photo_100 field, which is read
                // below for the icon.
                foreach (var item in Api.GetFriends(IdUser, "photo_100", 1000, OffsetObjects))
                {
                    // Leaving the loop still runs the finally block; the UI callback then discards
                    // the partial batch.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    newData.Add(new ObjectItem
                    {
                        Id = item["id"].ToString(),
                        Title = $"{item["first_name"]} {item["last_name"]}",
                        UriIcon = item["photo_100"].ToString()
                    });
                }
            }
            catch (Exception e)
            {
                new Logger(Activity, e).DisplayToast();
            }
            finally
            {
                Activity?.RunOnUiThread(() =>
                {
                    UpdateProgressBarHide();
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    list.AddRange(newData);
                    // The whole list is rebound, not just the new range.
                    listAdapter.NotifyDataSetChanged();
                    if (refresh)
                        swipeContainer.Refreshing = false;
                });
                // The offset moves by the rows read, e.g. 0 becomes 1000 after a full batch.
                OffsetObjects += newData.Count;
            }
        }

        public override Task CreateTaskGetObjects(bool refresh)
        {
            // Each load gets its own source, so the token captured here belongs to this task only.
            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;
            return Task.Factory.StartNew(() => GetFriends(refresh, cancellationToken));
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            listAdapter.Click += (position) =>
            {
                // Guards taps that arrive after a refresh has emptied the list.
                if (list.Count == 0)
                    return;
                var audioOwnerFragment = AudioOwnerFragment.newInstance(Resource.Id.Friends, list[position].Title,
                    list[position].Id, Api.Token, Api.Secret, IdUser);
                // The friend's audio screen replaces this one in the same container; the back
                // stack entry lets Back return to the friends list.
                FragmentManager.BeginTransaction()
                    .AddToBackStack(nameof(FriendsFragment))
                    .Replace(Resource.Id.MainFriendFragment, audioOwnerFragment, nameof(AudioOwnerFragment)).Commit();
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            // Marks the Friends item in the navigation drawer and copies its title to the action
            // bar.
            var menuItem = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.Friends);
            menuItem.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = menuItem.TitleFormatted;
        }
    }
}
