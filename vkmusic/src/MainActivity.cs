/*
 * Main launcher screen: it hosts a navigation drawer, an ad banner, a hidden player fragment and a
 * content container whose fragment is swapped as drawer items are picked. OnCreate prepares the
 * local database, ads, toolbar and drawer, then takes credentials from shared preferences or the
 * saved bundle. If any credential is empty it starts LoginActivity and returns, and
 * OnActivityResult later stores the returned credentials and builds the fragments through
 * ShowDetails. The three credential fields and the selected menu id are shared by all the methods,
 * and they survive recreation through the instance-state bundle.
 */
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V4.Widget;
using Android.Support.Design.Widget;
using Android.Preferences;
using Android.Content;
using Android.Views;
using Android.Content.PM;
using System;
using Android.Support.V4.View;
using vkmusic.Fragments;
using vkmusic.Fragments.Audios;
using vkmusic.helpers;
using Microsoft.EntityFrameworkCore;
using Android.Gms.Ads;

namespace vkmusic
{
    [Activity(MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener
    {
        /// <summary>
        /// Credentials for the session, filled from preferences, from the login result or from the
        /// saved bundle. They are passed to every fragment factory except the settings one.
        /// </summary>
        string access_token;
        string secret;
        string id_user;
        /// <summary>
        /// Menu item id of the screen currently shown. It defaults to MyAudios because ShowDetails
        /// always opens that screen first, and OnResume uses it to re-check the matching drawer
        /// item.
        /// </summary>
        int curentFragment = Resource.Id.MyAudios;
        AdView adView;

        /// <summary>
        /// Builds the starting layout in one transaction: the player goes into its own container
        /// and is hidden, and the audio list fills the main container. Each fragment is tagged with
        /// its class simple name, which is what later tag lookups use. The transaction is not added
        /// to the back stack, so Back from here leaves the activity.
        /// </summary>
        void ShowDetails()
        {
            var audioPlayer = ControllerAudioPlayer.NewInstance();
            var audioFragment = MyAudiosFragment.newInstance(access_token, secret, id_user);
            var fragmentTransaction = SupportFragmentManager.BeginTransaction();
            fragmentTransaction.Replace(Resource.Id.playerFragment, audioPlayer, audioPlayer.Class.SimpleName);
            fragmentTransaction.Replace(Resource.Id.MainFriendFragment, audioFragment, audioFragment.Class.SimpleName);
            fragmentTransaction.Hide(audioPlayer);
            fragmentTransaction.Commit();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);

            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(this);

            // Pending EF Core migrations are applied before any fragment can open the database. A
            // failure is only shown as a toast, and startup goes on.
            using (var bd = new VKMusicDb.Context())
            {
                try
                {
                    bd.Database.Migrate();
                }
                catch (Exception ex)
                {
                    new Logger(this, ex).DisplayToast(true);
                }
            }

            adView = FindViewById<AdView>(Resource.Id.AddView);
            // The banner stays hidden until the listener reports a loaded ad, so a failed request
            // takes up no layout space.
            adView.Visibility = ViewStates.Gone;
            MobileAds.Initialize(ApplicationContext, "ca-app-pub-XXXXXXXXXXXXXXXX~XXXXXXXXXX");
            adView.AdListener = new ExAdListener()
            {
                OnAdLoadedImpl = () => { adView.Visibility = ViewStates.Visible; },
                OnAdFailedToLoadImpl = errorCode => { adView.Visibility = ViewStates.Gone; }
            };

            adView.LoadAd(new AdRequest.Builder().Build());

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            var dl = FindViewById<DrawerLayout>(Resource.Id.drawerlayout);

            // SyncState is called after the listener is attached, so the toolbar icon matches the
            // drawer's current open or closed state.
            ActionBarDrawerToggle toggle = new ActionBarDrawerToggle(this, dl, toolbar, Resource.String.open, Resource.String.close);

            dl.AddDrawerListener(toggle);
            toggle.SyncState();

            var navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            navigationView.SetNavigationItemSelectedListener(this);
            // The version label sits in the drawer's first header view and shows "v" followed by
            // the package's version name.
            TextView appVersion = navigationView.GetHeaderView(0).FindViewById<TextView>(Resource.Id.appVersion);
            PackageInfo pInfo = PackageManager.GetPackageInfo(PackageName, 0);
            appVersion.Text = "v" + pInfo.VersionName;
            // A null bundle means a fresh start. A non-null bundle means the activity is being
            // recreated and restores its fields from the bundle.
            if (savedInstanceState == null)
            {
                access_token = preferences.GetString("access_token", "");
                secret = preferences.GetString("secret", "");
                id_user = preferences.GetString("id_user", "");

                // Preferences default to "", so an empty value means the key was never stored. The
                // early return skips ShowDetails; the fragments are built in OnActivityResult once
                // login succeeds.
                if (access_token.Length == 0 || secret.Length == 0 || id_user.Length == 0)
                {
                    Intent intent = new Intent(this, typeof(LoginActivity));
                    StartActivityForResult(intent, (int)Activities.LoginActivityId);
                    return;
                }
                else//авторизация завершена
                {
                    // An empty AppDiscardAlertDialog value means neither dialog button has been
                    // pressed yet. Both buttons store a timestamp, so after the first press the
                    // dialog is never shown again.
                    if (preferences.GetString("AppDiscardAlertDialog", "").Equals(""))
                    {
                        try
                        {
                            // FirstInstallTime is in Unix milliseconds, and the DateTime taken
                            // from this offset is in UTC, which is why it is compared with UtcNow.
                            // Example: installed 4 days ago gives 4 days > 3, so the dialog shows.
                            // Installed 2 days ago shows nothing, and the check repeats on a later
                            // fresh start.
                            var installTime = DateTimeOffset.FromUnixTimeMilliseconds(this.PackageManager.GetPackageInfo(this.PackageName, 0).FirstInstallTime).DateTime;

                            if ((DateTime.UtcNow - installTime) > TimeSpan.FromDays(3))
                            {
                                // Both click handlers capture this editor, and nothing is written
                                // until a button is pressed. Closing the dialog without a button
                                // leaves the key empty, so the dialog can appear again on a later
                                // start.
                                var editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                                var li = LayoutInflater;
                                var dialogBuilder = new Android.Support.V7.App.AlertDialog.Builder(this);
                                dialogBuilder.SetView(li.Inflate(Resource.Layout.alert_dialog, null))
                                             .SetPositiveButton("Оценить", new ListnerHelper.DialogInterfaceOnClickListener
                                             {
                                                 OnClickImpl = (dialog, which) =>
                                                 {
                                                     editor.PutString("AppDiscardAlertDialog", System.DateTime.Now.ToString());
                                                     editor.Commit();

                                                     var intent = new Intent(Intent.ActionView);
                                                     intent.SetData(Android.Net.Uri.Parse("market://details?id=" + PackageName));
                                                     StartActivity(intent);
                                                 }
                                             });

                                dialogBuilder.SetNegativeButton("Отмена", new ListnerHelper.DialogInterfaceOnClickListener
                                {
                                    OnClickImpl = (dialog, which) =>
                                    {
                                        editor.PutString("AppDiscardAlertDialog", System.DateTime.Now.ToString());
                                        editor.Commit();
                                    }
                                });

                                dialogBuilder.Create().Show();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while reading package info or building the dialog is
                            // reported through Logger and does not stop startup.
                            new Logger(this, ex).PubCrashlytics();
                        }
                    }
                }
            }
            else
            {
                access_token = savedInstanceState.GetString("access_token");
                secret = savedInstanceState.GetString("secret");
                id_user = savedInstanceState.GetString("id_user");
                // Bundle.GetInt returns 0 when the key is absent. OnSaveInstanceState writes this
                // key only when the content container holds a fragment.
                curentFragment = savedInstanceState.GetInt("curent_fragment");
            }
            // A recreated activity gets its fragments and back stack back from the saved state;
            // only a fresh start builds them.
            if (savedInstanceState == null)
                ShowDetails();
        }

        /// <summary>
        /// An open drawer takes the Back press first. Only when it is closed does Back pop the
        /// fragment back stack or finish the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            DrawerLayout drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawerlayout);
            if (drawerLayout.IsDrawerOpen(GravityCompat.Start))
            {
                drawerLayout.CloseDrawer(GravityCompat.Start);
            }
            else
                base.OnBackPressed();
        }

        /// <summary>
        /// Each case follows the same pattern. It does nothing if the container already shows that
        /// fragment type. Otherwise it reuses an instance the manager still knows under the tag, or
        /// creates one, and replaces the container content. The transaction goes onto the back
        /// stack under the outgoing fragment's name, so Back returns to the previous screen.
        /// </summary>
        public bool OnNavigationItemSelected(IMenuItem item)
        {
            var id = item.ItemId;
            Android.Support.V4.App.FragmentManager fragmentManager = SupportFragmentManager;
            Android.Support.V4.App.FragmentTransaction fragmentTransaction = fragmentManager.BeginTransaction();
            Android.Support.V4.App.Fragment newFragment;
            // This is the fragment currently in the content container, and each case compares its
            // runtime type with the target type.
            var currentFragment = fragmentManager.FindFragmentById(Resource.Id.MainFriendFragment);
            switch (id)
            {
                case Resource.Id.MyAudios:
                    if (currentFragment.GetType() != typeof(MyAudiosFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(MyAudiosFragment));
                        if (newFragment == null)
                            newFragment = MyAudiosFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.Groups:
                    if (currentFragment.GetType() != typeof(GroupsFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(GroupsFragment));
                        if (newFragment == null)
                            newFragment = GroupsFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.Friends:
                    if (currentFragment.GetType() != typeof(FriendsFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(FriendsFragment));
                        if (newFragment == null)
                            newFragment = FriendsFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.SearchAudio:
                    if (currentFragment.GetType() != typeof(SearchAudioFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(SearchAudioFragment));
                        if (newFragment == null)
                            newFragment = SearchAudioFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.DownloadedAudios:
                    if (currentFragment.GetType() != typeof(SavedAudioFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(SavedAudioFragment));
                        if (newFragment == null)
                            newFragment = SavedAudioFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.Recomendation:
                    if (currentFragment.GetType() != typeof(RecomendationsFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(RecomendationsFragment));
                        if (newFragment == null)
                            newFragment = RecomendationsFragment.newInstance(access_token, secret, id_user);
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
                case Resource.Id.Settings:
                    if (currentFragment.GetType() != typeof(SettingsFragment))
                    {
                        newFragment = fragmentManager.FindFragmentByTag(nameof(SettingsFragment));
                        // The settings screen is created without credentials, unlike the other
                        // screens.
                        if (newFragment == null)
                            newFragment = SettingsFragment.newInstance();
                        fragmentTransaction.AddToBackStack(currentFragment.Class.SimpleName).Replace(Resource.Id.MainFriendFragment, newFragment, newFragment.Class.SimpleName).Commit();
                    }
                    break;
            }
            // The id is recorded and the item checked even when no transaction ran. An id matching
            // no case still closes the drawer and returns true.
            curentFragment = id;
            item.SetChecked(true);

            FindViewById<Android.Support.V4.Widget.DrawerLayout>(Resource.Id.drawerlayout).CloseDrawer(GravityCompat.Start);

            return true;
        }

        /// <summary>
        /// After recreation or a return from another activity, the drawer item is re-checked from
        /// curentFragment. FindItem returns null for an id such as 0 with no matching item, hence
        /// the guard.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            var menu = FindViewById<NavigationView>(Resource.Id.nav_view).Menu;
            var menuItem = menu.FindItem(curentFragment);
            if (menuItem != null)
                menuItem.SetChecked(true);
        }

        /// <summary>
        /// The request code is not checked, so any result returning to this activity goes through
        /// the login logic below.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            var editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();

            // On success the credentials are kept in the fields and also committed to preferences,
            // so the next fresh start skips login.
            if (resultCode == Result.Ok && data != null && editor != null)
            {
                access_token = data.GetStringExtra("access_token");
                secret = data.GetStringExtra("secret");
                id_user = data.GetStringExtra("id_user");

                editor.PutString("access_token", access_token);
                editor.PutString("secret", secret);
                editor.PutString("id_user", id_user);
                editor.Commit();
                // Popping with a null name and the inclusive flag clears every back stack entry,
                // so Back cannot return to screens built with the old credentials before
                // ShowDetails builds the new layout.
                SupportFragmentManager.PopBackStack(null, Android.Support.V4.App.FragmentManager.PopBackStackInclusive);
                ShowDetails();
            }
            else
            {
                // Any result other than Ok with data starts login again, so the main screen stays
                // unusable until a login succeeds.
                Intent intent = new Intent(this, typeof(LoginActivity));
                StartActivityForResult(intent, (int)Activities.LoginActivityId);
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutString("access_token", access_token);
            outState.PutString("secret", secret);
            outState.PutString("id_user", id_user);
            // When login was launched before any fragment existed, the container is empty and the
            // key is omitted. Restore then reads it as 0.
            if (SupportFragmentManager.FindFragmentById(Resource.Id.MainFriendFragment) != null)
                outState.PutInt("curent_fragment", curentFragment);

            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// This runs after OnStart and re-reads the same keys OnCreate already read from the same
        /// bundle, so the fields end with the same values.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            access_token = savedInstanceState.GetString("access_token");
            secret = savedInstanceState.GetString("secret");
            id_user = savedInstanceState.GetString("id_user");
            curentFragment = savedInstanceState.GetInt("curent_fragment");

            base.OnRestoreInstanceState(savedInstanceState);
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();
            // This signals cancellation on the static token source that ListAudioFragment exposes,
            // so work observing that token is asked to stop when the activity is destroyed.
            ListAudioFragment.CancelTokenSourceDownload.Cancel();
        }

        /// <summary>
        /// Adapts the AdListener overrides to assignable delegates, so OnCreate can set the
        /// banner's visibility inline. Each override calls the base method first, then the
        /// delegate, and a delegate left unset is skipped by the null-conditional call.
        /// </summary>
        private class ExAdListener : AdListener
        {
            public Action OnAdLoadedImpl;
            public Action<int> OnAdFailedToLoadImpl;

            public override void OnAdFailedToLoad(int errorCode)
            {
                base.OnAdFailedToLoad(errorCode);

                OnAdFailedToLoadImpl?.Invoke(errorCode);
            }

            public override void OnAdLoaded()
            {
                base.OnAdLoaded();

                OnAdLoadedImpl?.Invoke();
            }
        }
    }
}
