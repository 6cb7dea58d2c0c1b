/*
 * Pairs an exception with an activity, shows the exception's message as a short toast on that
 * activity's UI thread, and returns itself so calls can be chained; PubCrashlytics does nothing
 * but return the logger.
 */
using Android.App;
using Android.Widget;

namespace vkmusic
{
    public class Logger
    {
        private Activity activity;
        private System.Exception exception;
        public Logger(Activity activity, System.Exception e)
        {
            this.activity = activity;
            this.exception = e;
        }

        public Logger PubCrashlytics()
        {
            return this;
        }

        public Logger DisplayToast(bool crashlytics = true)
        {
            // With a null activity, no toast is shown.
            activity?.RunOnUiThread(() => Toast
                .MakeText(activity, exception.Message, ToastLength.Short)
                .Show());

            if (crashlytics)
                PubCrashlytics();

            return this;
        }
    }
}
