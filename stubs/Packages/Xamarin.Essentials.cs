// Stand-in for Xamarin.Essentials (not served by NuGet here; no phone): the device's location,
// version, secure storage and share sheet as plain stand-ins the host and tests can see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? Accuracy { get; set; }
        public double? Speed { get; set; }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public static class Geolocation
    {
        // the device's one position; the host or a test may set it, null when none can be had
        public static Location DeviceLocation { get; set; } = new Location(41.0082, 28.9784);

        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(DeviceLocation);
    }

    public static class DeviceInfo
    {
        public static Version Version { get; } = new Version(11, 0);
    }

    // values kept in a file under the app's data folder, as the device keystore keeps them
    public static class SecureStorage
    {
        static string FilePath => Path.Combine(Xamarin.Forms.Forms.DataFolder, "securestorage");

        static Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath).Select(l => l.Split('\t'))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        }

        public static Task<string> GetAsync(string key)
        {
            string value;
            return Task.FromResult(Read().TryGetValue(key, out value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            var all = Read();
            all[key] = value;
            File.WriteAllLines(FilePath, all.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        // the last shared text, for the host to show
        public static ShareTextRequest LastRequest { get; private set; }

        public static Task RequestAsync(ShareTextRequest request)
        {
            LastRequest = request;
            return Task.CompletedTask;
        }
    }
}
