/*
 * Shows the settings screen, whose logout button blanks the stored access token, secret and user
 * id and then opens the login activity for a result. The request code comes from the Activities
 * enum.
 */
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace vkmusic
{
    /// <summary>
    /// Settings: signing out clears the saved login and opens the login screen, whose result
    /// MainActivity saves before it rebuilds its screens.
    /// </summary>
    public class SettingsFragment : Fragment
    {
        /// <summary>
        /// Takes no arguments; the empty bundle only sets Arguments.
        /// </summary>
        public static SettingsFragment newInstance() => new SettingsFragment { Arguments = new Bundle() };

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_settings, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            Activity.FindViewById<Button>(Resource.Id.buttonLogout).Click += (s, e) =>
            {
                // Commit writes the cleared values before the login screen starts, so anything
                // reading the preferences meanwhile sees them blank.
                PreferenceManager.GetDefaultSharedPreferences(Activity).Edit()
                    .PutString("access_token", "")
                    .PutString("secret", "")
                    .PutString("id_user", "")
                    .Commit();
                StartActivityForResult(new Intent(Activity, typeof(LoginActivity)), (int)Activities.LoginActivityId);
            };
        }

        public override void OnResume()
        {
            base.OnResume();
            // Marks the Settings item in the navigation drawer and uses its title for the action
            // bar.
            var menuItem = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.Settings);
            menuItem.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = menuItem.TitleFormatted;
        }
    }
}
