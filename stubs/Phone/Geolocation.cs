// GPS stand-in for Xamarin.Essentials' Location and Geolocation (the served package's portable
// build throws for Geolocation): the position is read from DEVICE_LOCATION ("latitude,longitude",
// invariant culture); without it the device has no fix and GetLocationAsync returns null.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync()
        {
            var setting = Environment.GetEnvironmentVariable("DEVICE_LOCATION");
            if (string.IsNullOrEmpty(setting))
                return Task.FromResult<Location>(null);
            var parts = setting.Split(',');
            return Task.FromResult(new Location
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture)
            });
        }
    }
}
