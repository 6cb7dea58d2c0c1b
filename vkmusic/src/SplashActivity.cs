/*
 * Launcher entry point that shows the splash theme, starts MainActivity at once, then finishes
 * itself so that pressing Back never returns to the splash.
 */
using Android.App;
using Android.Support.V7.App;

namespace vkmusic
{
	[Activity(Theme = "@style/SplashTheme", MainLauncher = true)]
	public class SplashActivity : AppCompatActivity
	{
		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			StartActivity(new Android.Content.Intent(this, typeof(MainActivity)));
			Finish();
		}
	}
}
