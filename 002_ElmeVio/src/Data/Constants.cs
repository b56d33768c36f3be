/*
 * Holds fixed names for the product, database, log folder and build configurations, plus a helper
 * that builds paths under the user's local application data folder.
 */
namespace ElmeVio.Data
{
    public class Constants
    {
        public const string RALROVIA_LTD = "Ralrovia Ltd";
        public const string RENREREL_HUB_NAME = "ElmeVio";
        public const string ELMEVIO_DB = "ElmeVio.db";
        public const string LOGS = "Logs";
        public const string DEBUG = "Debug";
        public const string RELEASE = "Release";

        /// <summary>
        /// Returns LocalApplicationData/ElmeVio/fileName, creating the ElmeVio folder first if it
        /// is missing; the file itself is never created here.
        /// </summary>
        public static string GetLocalApplicationDataDirectory(string fileName)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RENREREL_HUB_NAME);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return Path.Combine(path, fileName);
        }
    }

}
