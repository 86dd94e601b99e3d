/*
 * Converts dates to and from fixed text forms, doubles to and from text with a separator the
 * caller picks, checks e-mail addresses against a pattern, and empties the temporary folder. Every
 * format uses the invariant culture, so the output is the same whatever the device's language or
 * region. The methods keep no state. Cleanup gets IFileSystem from DependencyService each time it
 * runs, so that service must be registered first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ContactsPhone.Abstractions;
using Plugin.SimpleLogger;
using Xamarin.Forms;

namespace ContactsPhone.Classes
{
    /// <summary>
    /// Date, number and e-mail conversions shared by the pages, the DTOs and the connector.
    /// ISO date-times are "yyyy-MM-ddTHH:mm:ss" in the invariant culture.
    /// </summary>
    public static class Utilities
    {
        private const string IsoDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        public static DateTime ConvertIsoDateTimeToDateTime(string isoDateTime)
        {
            // Null or empty gives DateTime.MinValue instead of an exception, so a missing date
            // reads as the earliest possible one. Any other text that does not parse throws
            // FormatException. A string with a zone, such as a trailing Z, is converted to local
            // time.
            if (string.IsNullOrEmpty(isoDateTime))
                return DateTime.MinValue;
            return DateTime.Parse(isoDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public static string ConvertDateTimeToIsoDateTime(DateTime dateTime)
        {
            // The format has no fractional seconds and no zone, so a time of 14:07:09.750 becomes
            // "T14:07:09". A round trip through ConvertIsoDateTimeToDateTime loses the
            // milliseconds and the Kind.
            return dateTime.ToString(IsoDateTimeFormat, CultureInfo.InvariantCulture);
        }

        public static string DateToDashedString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string DateTimeToSlashed_YYYYMMDD(DateTime dateTime)
        {
            return dateTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        public static string DateTimeToSlashed_YYYYMMDDHHMM(DateTime dateTime)
        {
            return dateTime.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        public static string DateTimeToSlashed_MMDDHHSS(DateTime dateTime)
        {
            return dateTime.ToString("MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string DateTimeToTimeString(DateTime dateTime)
        {
            return dateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For example "Dec 14 2026, Monday".
        /// </summary>
        public static string DateToMMMDDYYYYDOW(DateTime date)
        {
            // The invariant culture keeps the month and weekday names in English on every device.
            return date.ToString("MMM dd yyyy, dddd", CultureInfo.InvariantCulture);
        }

        public static string DoubleToString(double value, string decimalSeparator)
        {
            // Only the decimal separator is set. The other settings are invariant defaults, which
            // print no group separator, so 1234.5 with "," gives "1234,5".
            return value.ToString(new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator });
        }

        public static double StringToDouble(string value, string decimalSeparator)
        {
            // NumberStyles.Float allows a sign, an exponent and surrounding white space, but no
            // thousands separator. So "1234,5" with "," gives 1234.5, while "1,234.5" with "."
            // throws FormatException.
            return double.Parse(value, NumberStyles.Float, new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator });
        }

        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Deletes the temporary files that earlier runs left behind (zips and logs prepared for
        /// support).
        /// </summary>
        public static void CleanupTemporaryFiles()
        {
            var fileSystem = DependencyService.Get<IFileSystem>();
            // FindFiles resolves the mask against the app data folder. ToList takes the whole list
            // before any delete. A file that cannot be deleted is logged, and the loop moves on to
            // the next file.
            foreach (var file in fileSystem.FindFiles(Services.FileSystem.TemporaryFolder + "/*").ToList())
            {
                if (!fileSystem.DeleteFile(file))
                    CrossSimpleLogger.Current.Warning("Temporary file not deleted: " + file);
            }
        }
    }
}
