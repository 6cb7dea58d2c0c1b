/*
 * Builds the API user agent from the device's Android release, SDK level, CPU ABI, manufacturer,
 * model and current two-letter language.
 */
using System.Globalization;
using Android.OS;
using VkApi;

namespace vkmusic.Helpers
{
    public class ExUserAgent
    {
        public static UserAgent Generate()
        {
            return new UserAgent(Build.VERSION.Release, Build.VERSION.SdkInt.ToString(), 
                Build.CpuAbi, Build.Manufacturer, Build.Model, CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        }
    }
}
