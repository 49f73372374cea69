// Stand-in for Xamarin.Essentials (served, but every device call throws off a phone): the members the app calls,
// behaving as a phone with internet, no GPS fix, no placemarks, no vibrator or flashlight, and a blank screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public static class Vibration
    {
        public static void Vibrate(double duration) { }
    }

    public static class Flashlight
    {
        public static Task TurnOnAsync() => Task.CompletedTask;
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult<Location>(null);
    }

    public class Placemark
    {
        public string CountryName { get; set; }
        public string AdminArea { get; set; }
        public string SubAdminArea { get; set; }
        public string SubLocality { get; set; }
        public string Locality { get; set; }
        public string FeatureName { get; set; }
        public string PostalCode { get; set; }
        public string SubThoroughfare { get; set; }
        public string Thoroughfare { get; set; }
    }

    public static class Geocoding
    {
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) =>
            Task.FromResult(Enumerable.Empty<Placemark>());
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public struct DisplayInfo
    {
        public double Height { get; set; }
        public DisplayOrientation Orientation { get; set; }
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfo DisplayInfo { get; set; }
    }

    public static class DeviceDisplay
    {
        // The display of this machine never turns, so the event is never raised.
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    public class ScreenshotResult
    {
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(new MemoryStream(Placeholder.Image));
    }

    public static class Screenshot
    {
        public static Task<ScreenshotResult> CaptureAsync() => Task.FromResult(new ScreenshotResult());
    }

    public static class FileSystem
    {
        // A folder of the local application data, created on first use.
        public static string AppDataDirectory
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "appFenravexSealCheck");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }

    static class Placeholder
    {
        // A blank 1x1 PNG: what the stand-in camera and screen show.
        internal static readonly byte[] Image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");
    }
}
