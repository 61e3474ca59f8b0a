// Stand-in for Xam.Plugin.Geolocator (not served by NuGet here; no phone): the device position is
// the one position Xamarin.Essentials.Geolocation.DeviceLocation holds.
using System;
using System.Threading.Tasks;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Accuracy { get; set; }
        public double Speed { get; set; }
    }
}

namespace Plugin.Geolocator
{
    public class Geolocator
    {
        /// <summary>
        /// The timeout is ignored here and a stored position comes back at once, whereas the real
        /// plugin asks the device's location hardware.
        /// </summary>
        public Task<Abstractions.Position> GetPositionAsync(TimeSpan? timeout = null)
        {
            var location = Xamarin.Essentials.Geolocation.DeviceLocation;
            if (location == null) throw new InvalidOperationException("No position can be had");
            return Task.FromResult(new Abstractions.Position
            {
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Altitude = location.Altitude ?? 0,
                Accuracy = location.Accuracy ?? 0,
                Speed = location.Speed ?? 0
            });
        }
    }

    public static class CrossGeolocator
    {
        public static Geolocator Current { get; } = new Geolocator();
    }
}
