// Stand-in for Xamarin.Forms.GoogleMaps (not served by NuGet here): a map that keeps its pins, polylines, settings and camera; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Forms.GoogleMaps
{
    public enum MapType { Street, Satellite, Terrain, Hybrid, None }
    public enum PinType { Generic, Place, SavedPin, SearchResult }
    public enum AnimationStatus { Canceled, Finished }

    public struct Position : IEquatable<Position>
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }
        public double Latitude { get; }
        public double Longitude { get; }
        public bool Equals(Position o) => Latitude == o.Latitude && Longitude == o.Longitude;
        public override bool Equals(object obj) => obj is Position p && Equals(p);
        public override int GetHashCode() => (Latitude, Longitude).GetHashCode();
        public static bool operator ==(Position a, Position b) => a.Equals(b);
        public static bool operator !=(Position a, Position b) => !a.Equals(b);
        public override string ToString() => $"({Latitude}, {Longitude})";
    }

    public struct Distance
    {
        const double MetersPerMile = 1609.344;
        public Distance(double meters) { Meters = meters; }
        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;
        public double Miles => Meters / MetersPerMile;
        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000.0);
        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        MapSpan(Position center, Distance radius) { Center = center; Radius = radius; }
        public Position Center { get; }
        public Distance Radius { get; }
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
        public override string ToString() => $"{Center} r={Radius.Meters}m";
    }

    public sealed class BitmapDescriptor
    {
        internal BitmapDescriptor(Stream stream) { Stream = stream; }
        /// <summary>The stream the icon was made from.</summary>
        public Stream Stream { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromStream(Stream stream) => new BitmapDescriptor(stream);
    }

    public sealed class CameraPosition
    {
        public CameraPosition(Position target, double zoom) { Target = target; Zoom = zoom; }
        public Position Target { get; }
        public double Zoom { get; }
    }

    public sealed class CameraUpdate
    {
        internal CameraUpdate(CameraPosition position) { CameraPosition = position; }
        public CameraPosition CameraPosition { get; }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new CameraUpdate(cameraPosition);
    }

    /// <summary>
    /// These are plain properties that raise no PropertyChanged when set, unlike the library's Pin,
    /// whose properties are bindable.
    /// </summary>
    public class Pin : BindableObject
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public PinType Type { get; set; }
        public bool Flat { get; set; }
        public object Tag { get; set; }
        public BitmapDescriptor Icon { get; set; }
        public Point Anchor { get; set; } = new Point(0.5, 1);
        public int ZIndex { get; set; }
        public bool IsVisible { get; set; } = true;
        public override string ToString() => $"{Label} {Position}";
    }

    public class Polyline : BindableObject
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public float StrokeWidth { get; set; } = 1;
        public Color StrokeColor { get; set; } = Color.Blue;
        public int ZIndex { get; set; }
    }

    public sealed class UiSettings
    {
        public bool ZoomControlsEnabled { get; set; } = true;
        public bool MyLocationButtonEnabled { get; set; }
        public bool CompassEnabled { get; set; } = true;
        public bool TiltGesturesEnabled { get; set; } = true;
    }

    public class SelectedPinChangedEventArgs : EventArgs
    {
        public SelectedPinChangedEventArgs(Pin selectedPin) { SelectedPin = selectedPin; }
        public Pin SelectedPin { get; }
    }

    public class PinClickedEventArgs : EventArgs
    {
        public PinClickedEventArgs(Pin pin) { Pin = pin; }
        public Pin Pin { get; }
        public bool Handled { get; set; }
    }

    public class InfoWindowClickedEventArgs : EventArgs
    {
        public InfoWindowClickedEventArgs(Pin pin) { Pin = pin; }
        public Pin Pin { get; }
    }

    /// <summary>
    /// Nothing is drawn here. Apart from SelectedPin, the properties raise no change notification,
    /// camera calls only record values, and taps arrive only through SendPinClicked and
    /// SendInfoWindowClicked. The library's Map renders and takes these events from the platform.
    /// </summary>
    public class Map : View
    {
        Pin selectedPin;
        public MapType MapType { get; set; } = MapType.Street;
        public bool IsTrafficEnabled { get; set; }
        public bool MyLocationEnabled { get; set; }
        public bool IsShowingUser { get; set; }
        public bool HasScrollEnabled { get; set; } = true;
        public bool HasZoomEnabled { get; set; } = true;
        public UiSettings UiSettings { get; } = new UiSettings();
        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public IList<Polyline> Polylines { get; } = new ObservableCollection<Polyline>();
        /// <summary>The last camera target set by MoveToRegion or AnimateCamera.</summary>
        public CameraPosition CameraPosition { get; private set; }
        /// <summary>The last region given to MoveToRegion (or around the last camera target).</summary>
        public MapSpan VisibleRegion { get; private set; }

        /// <summary>Raises SelectedPinChanged when it changes.</summary>
        public Pin SelectedPin
        {
            get => selectedPin;
            set { if (selectedPin == value) return; selectedPin = value; OnPropertyChanged(nameof(SelectedPin)); SelectedPinChanged?.Invoke(this, new SelectedPinChangedEventArgs(value)); }
        }

        public event EventHandler<SelectedPinChangedEventArgs> SelectedPinChanged;
        public event EventHandler<PinClickedEventArgs> PinClicked;
        public event EventHandler<InfoWindowClickedEventArgs> InfoWindowClicked;

        public void MoveToRegion(MapSpan mapSpan, bool animate = true)
        {
            VisibleRegion = mapSpan;
            // The zoom is kept from before, or 10 on a new map, rather than fitted to the span's
            // radius as the library does, and animate is ignored. For example, a first call with a
            // center of (41, 29) gives a camera at (41, 29) with zoom 10.
            CameraPosition = new CameraPosition(mapSpan.Center, CameraPosition?.Zoom ?? 10);
        }

        public Task<AnimationStatus> AnimateCamera(CameraUpdate cameraUpdate, TimeSpan? duration = null)
        {
            // This finishes at once with Finished and ignores duration, unlike the library, which
            // completes when the animation ends. The radius kept is the last one, or 1 km when
            // there was none.
            CameraPosition = cameraUpdate.CameraPosition;
            VisibleRegion = MapSpan.FromCenterAndRadius(CameraPosition.Target, VisibleRegion?.Radius ?? Distance.FromKilometers(1));
            return Task.FromResult(AnimationStatus.Finished);
        }

        /// <summary>Platform side: the user taps a pin. Unless a handler sets Handled, the pin becomes SelectedPin.</summary>
        public void SendPinClicked(Pin pin)
        {
            var args = new PinClickedEventArgs(pin);
            PinClicked?.Invoke(this, args);
            if (!args.Handled) SelectedPin = pin;
        }

        /// <summary>Platform side: the user taps a pin's info window.</summary>
        public void SendInfoWindowClicked(Pin pin) => InfoWindowClicked?.Invoke(this, new InfoWindowClickedEventArgs(pin));
    }
}
