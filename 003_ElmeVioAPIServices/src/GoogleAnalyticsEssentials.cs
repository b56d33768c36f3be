using ElmeVio.APIServices.Utilities;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// The measurement id and API secret are filled in at type load from ConstantsHelper. The empty
    /// initializers are replaced before first use.
    /// </summary>
    public static class GoogleAnalyticsEssentials
    {
        // The Ralrovia (Production) Google Analytics Measurement Id
        // It is different from the ID specified in src/assets/GtagScript.js
        public static readonly string MEASUREMENT_ID = "";

        // Needed to send measurement events - Information Not Available Publicly.
        public static readonly string API_SECRET = "";

        // Google Analytics URI
        public static readonly string BASE_URI = Environment.GetEnvironmentVariable("ELMEVIO_ANALYTICS_URL") ?? "https://www.google-analytics.com/mp/collect";

        // Google Analytics URI Key parameters
        public const string MEASUREMENT_ID_LABEL = "measurement_id";
        public const string API_SECRET_LABEL = "api_secret";

        // Strings for Machine ID and OS Information
        public const string RALROVIA_LTD = "Ralrovia Ltd";
        public const string MAGICCARD_HUB_NAME = "ElmeVio";
        public const string RALROVIA_GUID = "RalroviaGuid.txt";
        public const string HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";
        public const string SOFTWARE = "SOFTWARE";
        public const string MICROSOFT = "Microsoft";
        public const string CRYPTOGRAPHY = "Cryptography";
        public const string MACHINE_GUID = "MachineGuid";

        static GoogleAnalyticsEssentials()
        {
            MEASUREMENT_ID = ConstantsHelper.GetConstant("ga_mi");
            API_SECRET = ConstantsHelper.GetConstant("ga_as");
        }
    }
}
