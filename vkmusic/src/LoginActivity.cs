/*
 * Signs the user in, in one or two steps. Enter runs on a background task and first sends the
 * login and password. If the server asks for validation, the returned hashes are kept, and the
 * form swaps the credential fields for a code field. The next Enter then sends that code instead.
 * On success, the token goes into the activity's result, an Api built from it calls GetUserInfo
 * and RefreshToken, and the activity finishes. The progress bar replaces the button for the length
 * of each attempt.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using VkApi;
namespace vkmusic
{
    [Activity(LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : AppCompatActivity
    {
        public ProgressBar ProgressBar;
        public Task TaskLogin;

        private Button loginEnter;

        private Oauth oauth;
        private string apiHash;
        private string authcheckHash;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_login);
            // This user agent is used for the OAuth calls only; the Api below gets a newly
            // generated one.
            var userAgent = Helpers.ExUserAgent.Generate();
            oauth = new Oauth(userAgent);

            ProgressBar = (ProgressBar)FindViewById(Resource.Id.login_progress);
            ProgressBar.Visibility = ViewStates.Gone;

            loginEnter = (Button)FindViewById(Resource.Id.loginEnter);

            loginEnter.Click += delegate (object s, EventArgs args)
            {
                Enter();
                // The keyboard is hidden using the window token of the clicked button.
                TextView view = (TextView)s;
                var imm = (InputMethodManager)ApplicationContext.GetSystemService(InputMethodService);
                imm.HideSoftInputFromWindow(view.WindowToken, 0);
            };
            FindViewById<EditText>(Resource.Id.editText_password).EditorAction += delegate (object s, TextView.EditorActionEventArgs eventArgs)
            {
                // Other editor actions are left unhandled, so their default handling applies.
                if (eventArgs.ActionId == ImeAction.Done)
                {
                    Enter();
                    TextView view = (TextView)s;
                    var imm = (InputMethodManager)ApplicationContext.GetSystemService(InputMethodService);
                    imm.HideSoftInputFromWindow(view.WindowToken, 0);

                    eventArgs.Handled = true;
                }
                else
                {
                    eventArgs.Handled = false;
                }
            };
        }

        private void Enter()
        {
            EditText login = (EditText)FindViewById(Resource.Id.editText_login);
            EditText password = (EditText)FindViewById(Resource.Id.editText_password);
            // The fields are read inside the task, on a worker thread.
            TaskLogin = Task.Factory.StartNew(() =>
            {
                try
                {
                    RunOnUiThread(() =>
                    {
                        loginEnter.Visibility = ViewStates.Gone;
                        ProgressBar.Visibility = ViewStates.Visible;
                    });

                    Token token;
                    // A null hash means the first step. Once validation has been requested, the
                    // hash stays set, so every later Enter sends the code.
                    if (authcheckHash == null)
                        token = oauth.GetToken(login.Text, password.Text);
                    else
                    {
                        EditText auth_code = (EditText)FindViewById(Resource.Id.editText_authcheck);
                        token = oauth.AuthcheckCode(authcheckHash, auth_code.Text, apiHash);
                    }

                    var intent = new Intent();
                    intent.PutExtra("access_token", token.access_token)
                        .PutExtra("secret", token.secret)
                        .PutExtra("id_user", token.user_id);

                    // The Ok result is set before the Api calls. If GetUserInfo or RefreshToken
                    // throws, Finish is skipped and a toast is shown, but the result is already
                    // set.
                    SetResult(Result.Ok, intent);

                    var userAgent = Helpers.ExUserAgent.Generate();

                    var api = new Api(token.access_token, token.secret, userAgent);
                    api.GetUserInfo(9);

                    api.RefreshToken();

                    Finish();
                }
                catch (Oauth.NeedValidationException need)
                {
                    // Both hashes are needed for the AuthcheckCode call on the next Enter.
                    authcheckHash = need.AuthcheckHash;
                    apiHash = need.ApiHash;
                    RunOnUiThread(() =>
                    {
                        FindViewById<TextView>(Resource.Id.textView_message).Visibility = ViewStates.Visible;
                        FindViewById<EditText>(Resource.Id.editText_authcheck).Visibility = ViewStates.Visible;
                        login.Visibility = ViewStates.Gone;
                        password.Visibility = ViewStates.Gone;
                    });
                }
                catch (Exception e)
                {
                    // Passing false skips PubCrashlytics.
                    new Logger(this, e).DisplayToast(false);
                }
                finally
                {
                    // Runs on success as well, so the button is shown again even after Finish.
                    RunOnUiThread(() =>
                    {
                        ProgressBar.Visibility = ViewStates.Gone;
                        loginEnter.Visibility = ViewStates.Visible;
                    });
                }
            });
        }
    }
}
