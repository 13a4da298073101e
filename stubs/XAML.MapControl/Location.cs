// Stand-in for XAML.MapControl (MapControl.Location), which no package registry here serves.
// A geographic position in degrees; settable and not sealed, as in the releases before Location became immutable.
namespace MapControl
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
