/*
 * Lists the user's groups in the shared object list. Each load runs on a background task and asks
 * the API for up to 1000 groups, starting at OffsetObjects. It maps each group's id, name and icon
 * to an ObjectItem, appends the page on the UI thread and moves the offset forward. Tapping a
 * group opens AudioOwnerFragment for that group, and the list stays on the back stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Gms.Ads;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json.Linq;

namespace vkmusic
{
    public class GroupsFragment : ObjectListFragment
    {
        /// <summary>
        /// The three arguments are stored under the keys "access_token", "secret" and "id_user".
        /// </summary>
        public static GroupsFragment newInstance(string access_token, string secret, string id_user)
        {
            var args = new Bundle();
            args.PutString("access_token", access_token);
            args.PutString("secret", secret);
            args.PutString("id_user", id_user);

            var fragment = new GroupsFragment();
            fragment.Arguments = args;

            return fragment;
        }

        /// <summary>
        /// Runs on a worker thread started by CreateTaskGetObjects, so every view change, and the
        /// list itself, is changed on the UI thread.
        /// </summary>
        private void GetGroups(bool refresh, CancellationToken cancellationToken)
        {
            // Page size for each request.
            var count = 1000;
            var newData = new List<ObjectListFragment.ObjectItem>();
            UpdateProgressBarShow();
            try
            {
                var groups = Api.GetGroups(string.Empty, 1, count, OffsetObjects);
                // An empty page returns early, but the finally block still runs: it appends
                // nothing and the offset grows by 0.
                if (groups.Count == 0)
                {
                    UpdateProgressBarHide();
                    return;
                }
                // Cancellation is checked only after the request has returned, so a cancelled load
                // still costs one call.
                if (cancellationToken.IsCancellationRequested)
                {
                    UpdateProgressBarHide();
                    return;
                }

                foreach (var item in groups)
                {
                    var obj = new ObjectListFragment.ObjectItem();
                    obj.Id = item["id"].ToString();
                    obj.Title = item["name"].ToString();
                    obj.UriIcon = item["photo_100"].ToString();
                    newData.Add(obj);
                }
            }
            catch (Exception e)
            {
                // Items mapped before the error stay in newData and are still appended by the
                // finally block.
                new Logger(Activity, e).DisplayToast();
                UpdateProgressBarHide();
            }
            finally
            {

                Activity?.RunOnUiThread(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    if (Activity == null)
                        return;
                    UpdateProgressBarHide();
                    list.AddRange(newData);
                    // The adapter is notified only when the list holds items.
                    if (list.Any())
                    {
                        listAdapter.NotifyDataSetChanged();
                    }
                    if (refresh)
                    {
                        swipeContainer.Refreshing = false;
                    }
                });
                // The next page starts after the items already held and this page's, so a second
                // call continues where this one stopped.
                OffsetObjects += newData.Count;
                UpdateProgressBarHide();

            }
        }

        public override Task CreateTaskGetObjects(bool refresh)
        {
            // Each load gets a fresh token, and its cancellation checks read that token only.
            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;
            return Task.Factory.StartNew(() => GetGroups(refresh, cancellationToken));
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            listAdapter.Click += (position) =>
            {
                if (list.Count == 0)
                    return;

                // The group id is sent with a leading minus sign; id "42" becomes owner "-42".
                var audioOwnerFragment = AudioOwnerFragment.newInstance(Resource.Id.Groups, list[position].Title,
                    "-" + list[position].Id, Api.Token, Api.Secret, IdUser);
                FragmentManager.BeginTransaction()
                .AddToBackStack(nameof(GroupsFragment))
                .Replace(Resource.Id.MainFriendFragment, audioOwnerFragment, nameof(AudioOwnerFragment)).Commit();
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            // Marks Groups as checked in the navigation menu and copies its title to the action
            // bar.
            var menuItem = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.Groups);
            menuItem.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = menuItem.TitleFormatted;
        }
    }
}
