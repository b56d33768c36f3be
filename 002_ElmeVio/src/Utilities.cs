using ElmeVio.APIServices;
using ElmeVio.Printer;
using System.Globalization;
using System.Resources;
using ElmeVio.Resources;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using Microsoft.Maui.Media;
using System.Text.Json;
using System;
using Microsoft.Maui.Controls;

namespace ElmeVio
{
    static class Utilities
    {
        /// <summary>
        /// Read once when the class is first used. A missing value gives String.Empty, but a
        /// missing key gives null, and then ToString throws in the type initializer. Other systems
        /// have no registry and get String.Empty.
        /// </summary>
        private static string DownloadsPath = !OperatingSystem.IsWindows() ? String.Empty : Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", String.Empty).ToString();
        private static string BaseUrlString = "https://content.example/";

        private const String EXPIREDSTATUS = "EXPIRED";
        private const String VALIDSTATUS = "VALID";
        private static ResourceManager _hubResourceMgr = new ResourceManager(typeof(Localizations));
        private static CultureInfo _englishCulture = CultureInfo.GetCultureInfo("en");
        public static AnalyticsService AnalyticsService { get; set; }

        public static string GetLocalizedUnitAbbr(string currentUnit)
        {
            return currentUnit == "in" ? Localizations.InchAbbreviation : Localizations.MillimeterAbbreviation;
        }

        /// <summary>
        /// The local language printer status
        /// </summary>
        public static string PrinterStatusToString(PrinterInfo? printerInfo, bool forceEnglish = false)
        {
            if (printerInfo == null)
            {
                return string.Empty;
            }

            string statusString;

            if (forceEnglish)
            {
                if (printerInfo.IsConnected == false)
                {
                    // The English branch looks up each key with an explicit culture, so the text
                    // stays English whatever the UI culture is. A missing resource gives an empty
                    // string, not null.
                    return _hubResourceMgr.GetString("NotConnected", _englishCulture) ?? string.Empty;
                }

                if (printerInfo.Setup == false)
                {
                    return _hubResourceMgr.GetString("SetupPrinter", _englishCulture) ?? string.Empty;
                }

                // Any PrinterStatus other than Ready, Printing or Error is shown as "not
                // connected", the same as for a disconnected printer.
                switch (printerInfo.PrinterStatus)
                {
                    case PrinterStatus.Ready:
                        statusString = _hubResourceMgr.GetString("Ready", _englishCulture) ?? string.Empty;
                        break;
                    case PrinterStatus.Printing:
                        statusString = _hubResourceMgr.GetString("Printing", _englishCulture) ?? string.Empty;
                        break;
                    case PrinterStatus.Error:
                        statusString = _hubResourceMgr.GetString("Error", _englishCulture) ?? string.Empty;
                        break;

                    default:
                        statusString = _hubResourceMgr.GetString("NotConnected", _englishCulture) ?? string.Empty;
                        break;
                }

                return statusString;
            }

            // The order of checks matters here. A disconnected printer reports "not connected"
            // even if it is not set up, and setup is checked before the status.
            if (printerInfo.IsConnected == false)
            {
                return Localizations.NotConnected;
            }

            if (printerInfo.Setup == false)
            {
                return Localizations.SetupPrinter;
            }

            switch (printerInfo.PrinterStatus)
            {
                case PrinterStatus.Ready:
                    statusString = Localizations.Ready;
                    break;
                case PrinterStatus.Printing:
                    statusString = Localizations.Printing;
                    break;
                case PrinterStatus.Error:
                    statusString = Localizations.Error;
                    break;

                default:
                    statusString = Localizations.NotConnected;
                    break;
            }

            return statusString;
        }

        public static string CRMWarrantyStatusToFormattedString(string warrantyStatus)
        {
            if (string.IsNullOrWhiteSpace(warrantyStatus))
                return string.Empty;

            // The match is exact and case-sensitive, so "expired" or " VALID " gives an empty
            // string, the same as an unknown status.
            switch (warrantyStatus)
            {
                case EXPIREDSTATUS:
                    return Localizations.WarrantyExpired;
                case VALIDSTATUS:
                    return Localizations.WarrantyValid;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Converts a hex string into a UTF8 encoded string.
        /// </summary>
        /// <param name="hex">Hex String containing UTF8 characters.</param>
        /// <returns>UTF8 encoded string.</returns>
        public static string HexToString(string hex)
        {
            // Only spaces are stripped; other separators such as tabs or dashes make
            // Convert.ToByte throw. For example, "48 69" becomes "4869" and decodes to "Hi".
            hex = hex.Replace(" ", string.Empty);
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Hex string must have an even length.");

            byte[] byteArray = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return System.Text.Encoding.UTF8.GetString(byteArray);
        }

        public static string BoolSensorToString(bool sensorValue)
        {
            // A false sensor value means unblocked, and true means blocked.
            return sensorValue == false ? Localizations.SensorUnblocked : Localizations.SensorBlocked;
        }

        public static string ConvertToDateString(string dateText)
        {
            if (string.IsNullOrWhiteSpace(dateText))
            {
                return string.Empty;
            }

            var dateParts = dateText.Split("-");

            if (dateParts.Length == 3)
            {
                int year, month, day;
                // A four-digit first part is read as year-month-day, and anything else as
                // day-month-year. Both "2024-03-05" and "05-03-2024" give "5 Mar 2024".
                // Non-numeric parts throw FormatException, and impossible dates throw
                // ArgumentOutOfRangeException.
                if (dateParts[0].Length == 4)
                {
                    year = int.Parse(dateParts[0]);
                    month = int.Parse(dateParts[1]);
                    day = int.Parse(dateParts[2]);
                }
                else
                {
                    year = int.Parse(dateParts[2]);
                    month = int.Parse(dateParts[1]);
                    day = int.Parse(dateParts[0]);
                }

                var date = new DateOnly(year, month, day);
                // The month name uses the current culture.
                return date.ToString("d MMM yyyy");
            }
            // Any input without exactly three dash-separated parts gives an empty string.
            return "";
        }

        public static string FormatDateTime(DateTime dateTime)
        {
            // HH is the 24-hour clock, and the month name uses the current culture.
            return dateTime.ToString("MMM. d, yyyy, HH:mm:ss");
        }

        public static double CelsiusToFahrenheit(double celsius)
        {
            // For example, 100 °C gives 212 °F and -40 °C gives -40 °F.
            return (celsius * 9 / 5) + 32;
        }

        public static bool ValidateIPFormat(string ip)
        {
            if (String.IsNullOrEmpty(ip) || String.IsNullOrWhiteSpace(ip))
                return false;

            //Split into Parts
            string[] ipParts = ip.Split('.');
            if (ipParts.Length != 4)
                return false;

            //Check for correct Ip format
            foreach (var part in ipParts)
            {
                // The length check rejects parts such as "0001" before parsing. Int32.Parse still
                // accepts a sign or surrounding spaces, so " 1" and "+1" pass.
                if (part.Length > 3)
                    return false;

                try
                {
                    var ipNumber = Int32.Parse(part);

                    // check range of 0 - 255
                    if (ipNumber < 0 || ipNumber > 255)
                        return false;
                }
                catch (Exception)
                {
                    // Empty parts, such as those from "1..2.3", and non-numeric parts fail to
                    // parse and land here as invalid.
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Encodes input string into Base64 for use in URL
        /// </summary>
        /// <param name="toEncode">String to Encode</param>
        /// <returns>encoded string</returns>
        public static string EncodeStringForURL(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);

            // This is standard Base64, so the output may contain '+', '/' and '='. These need
            // escaping if the value is placed in a query string.
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }
        /// <summary>
        /// Decodes an input string from Base64 to UTF8
        /// </summary>
        /// <param name="toDecode">String to Decode</param>
        /// <returns>decoded string</returns>
        public static string DecodeStringFromURL(string toDecode)
        {
            // Invalid Base64 throws FormatException.
            byte[] toDecodeAsBytes = System.Convert.FromBase64String(toDecode);

            return System.Text.Encoding.UTF8.GetString(toDecodeAsBytes);
        }
        /// <summary>
        /// Serializes generic object to JSON, and from JSON to UTF8 Encoding for URL
        /// </summary>
        /// <typeparam name="T">Input Object to Encode</typeparam>
        /// <param name="toEncode">Input Object to Encode</param>
        /// <returns>Encoded Object as URL Safe Encoding</returns>
        public static String EncodeObjectForURL<T>(T toEncode) => EncodeStringForURL(JsonSerializer.Serialize<T>(toEncode));
        /// <summary>
        /// Decodes Object of type T from URL safe serialization
        /// </summary>
        /// <typeparam name="T">Object to Decode</typeparam>
        /// <param name="toDecode">Object to Decode</param>
        /// <returns>Instance of Object</returns>
        public static T? DecodeObjectFromURL<T>(String toDecode) => JsonSerializer.Deserialize<T>(DecodeStringFromURL(toDecode));

        /// <summary>
        /// Add a text value to the clipboard and track an event
        /// </summary>
        /// <param name="textToCopy">Value to be added to the clipboard</param>
        public static void AddTextToClipboard(String textToCopy)
        {
            // The copied text itself is sent as the event payload. Tracking is skipped when no
            // AnalyticsService has been assigned.
            if (AnalyticsService is not null)
                AnalyticsService.TrackEvent("SN_Copied", textToCopy);
            // The returned task is not awaited, so the copy finishes after this method returns,
            // and any failure is not seen here.
            Clipboard.Default.SetTextAsync(textToCopy);
        }
    }
}
