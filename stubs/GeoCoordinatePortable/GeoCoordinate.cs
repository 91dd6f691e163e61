// Stand-in for the GeoCoordinatePortable library (not served by NuGet): a point on the earth
// and the great-circle (haversine) distance between two points, in metres.
using System;

namespace GeoCoordinatePortable
{
    public class GeoCoordinate
    {
        private const double EarthRadiusMetres = 6376500.0;

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public double GetDistanceTo(GeoCoordinate other)
        {
            var lat1 = ToRadians(Latitude);
            var lat2 = ToRadians(other.Latitude);
            var dLat = lat2 - lat1;
            var dLon = ToRadians(other.Longitude - Longitude);

            var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return EarthRadiusMetres * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
