/*
 * Builds the User-Agent header text from device details; Api and Oauth each call Generate once and
 * send the result on all their requests.
 */
namespace VkApi
{
    public class UserAgent
    {
        string release;
        string sdk;
        string cpuABI;
        string manufacturer;
        string model;
        string language;

        public UserAgent(string release, string sdk, string cpuABI, string manufacturer, string model, string language)
        {
            this.release = release;
            this.sdk = sdk;
            this.cpuABI = cpuABI;
            this.manufacturer = manufacturer;
            this.model = model;
            this.language = language;
        }

        public string Generate()
        {
            // Fields appear in a fixed order; release "9" and sdk "28" give "(Android 9; SDK 28;
            // ...".
            return $"VKAndroidApp/5.36-3747 (Android {release}; SDK {sdk}; {cpuABI}; {manufacturer}; {model}; {language})";
        }
    }
}
