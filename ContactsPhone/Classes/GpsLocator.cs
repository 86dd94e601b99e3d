/*
 * Reads the device location through Xamarin.Essentials and caches it in shared static state for
 * 180 seconds, so repeated requests within that window reuse one fix. Callers that arrive while a
 * fetch is running poll until it ends and then take whatever position is stored, instead of
 * starting a second fetch. GetDistance turns two locations into a great-circle distance in statute
 * miles.
 */
using System;
using System.Threading.Tasks;
using Plugin.SimpleLogger;
using Xamarin.Essentials;

namespace ContactsPhone.Classes
{
    /// <summary>
    /// Position is null whenever Result is Cancelled.
    /// </summary>
    public class GpsLocatorResult
    {
        public GpsResult Result;
        public Location Position;
    }

    public class GpsLocator
    {
        /// <summary>
        /// Guards reads and writes of the cached position, which awaiting callers may touch from
        /// different threads.
        /// </summary>
        private static object lockobject = new object();
        private static Location _thePosition = null;
        private static Location thePosition
        {
            get
            {
                lock (lockobject)
                {
                    return _thePosition;
                }
            }
            set
            {
                lock (lockobject)
                {
                    _thePosition = value;
                }
            }
        }
        private const int POSITION_VALIDITY_TIMEOUT_SECS = 180;
        private const int DESIRED_ACCURACY = 50;
        private const int ACQUIRE_GPS_TIMEOUT_MS = 10000;
        /// <summary>
        /// Time of the last successful fetch; MinValue makes the first call miss the cache.
        /// </summary>
        private static DateTime lastPostionUtc = DateTime.MinValue;
        /// <summary>
        /// Set while a fetch is in progress; volatile so polling callers see the cleared value.
        /// </summary>
        private static volatile bool isGettingPosition = false;

        /// <summary>
        /// Spherical law of cosines: the central angle in degrees times 60 nautical miles per
        /// degree times 1.1515 statute miles per nautical mile. Two points one degree of latitude
        /// apart on one meridian give cos(1°), an angle of 1°, and 69.09 miles.
        /// </summary>
        private static double distance(double lat1, double lon1, double lat2, double lon2)
        {
            double theta = lon1 - lon2;
            double dist = Math.Acos(Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2))
                                    + Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta)));
            dist = rad2deg(dist);
            dist = dist * 60 * 1.1515;

            return dist;
        }

        private static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        private static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }

        public static async Task<GpsLocatorResult> GetPosition()
        {
            if (lastPostionUtc.AddSeconds(POSITION_VALIDITY_TIMEOUT_SECS) >= DateTime.UtcNow)
            {
                return new GpsLocatorResult { Result = GpsResult.OK, Position = thePosition };
            }

            // wait for ongoing GetPosition to finish (if any) - prevents hitting GetLocationAsync multiple times
            if (isGettingPosition)
            {
                // Polls every 50 ms; if the awaited fetch failed, a position from an earlier fetch
                // may still be returned.
                while (isGettingPosition)
                {
                    await Task.Delay(50);
                }
                if (thePosition != null)
                {
                    return new GpsLocatorResult { Result = GpsResult.OK, Position = thePosition };
                }
                return new GpsLocatorResult { Result = GpsResult.Cancelled, Position = null };
            }

            // if we reached here - we're first
            isGettingPosition = true;

            try
            {
                Location newPosition = await Geolocation.GetLocationAsync();

                if (newPosition == null)
                {
                    return new GpsLocatorResult { Result = GpsResult.Cancelled, Position = null };
                }

                thePosition = newPosition;
                lastPostionUtc = DateTime.UtcNow;

                return new GpsLocatorResult { Result = GpsResult.OK, Position = thePosition };
            }
            catch (Exception error)
            {
                // catch-all exception from native
                CrossSimpleLogger.Current.Error("Unexpected error in GetPosition.", error);
                return new GpsLocatorResult { Result = GpsResult.Cancelled, Position = null };
            }
            finally
            {
                // Cleared on every exit, including the null and exception paths, so waiting
                // callers are released.
                isGettingPosition = false;
            }
        }
    
        public static double GetDistance(Location locationA, Location locationB)
        {
            return distance(locationA.Latitude, locationA.Longitude, locationB.Latitude, locationB.Longitude);
        }
    }
}
