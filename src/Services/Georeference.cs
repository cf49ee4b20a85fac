using System;

namespace Calrino.RhinoPlugin.Services
{
    /// <summary>UTM zones and WGS 84 Transverse Mercator coordinates, in metres.</summary>
    public static class Georeference
    {
        private const double A = 6378137.0;
        private const double F = 1 / 298.257223563;
        private const double K0 = 0.9996;

        public sealed class UtmCoordinate
        {
            public double Easting { get; set; }
            public double Northing { get; set; }
        }

        /// <summary>The standard 6-degree zone (1-60) of a longitude.</summary>
        public static int ZoneFor(double longitude)
        {
            return (int)Math.Floor((longitude + 180) / 6) % 60 + 1;
        }

        /// <summary>The point in the zone given: false easting 500 000 m, false northing 10 000 000 m south of the equator.</summary>
        public static UtmCoordinate ToUtm(double latitude, double longitude, int zone)
        {
            double e2 = F * (2 - F), e4 = e2 * e2, e6 = e4 * e2, ep2 = e2 / (1 - e2);
            double phi = latitude * Math.PI / 180;
            double lambda0 = (zone * 6 - 183) * Math.PI / 180;
            double sin = Math.Sin(phi), cos = Math.Cos(phi), tan = Math.Tan(phi);

            double n = A / Math.Sqrt(1 - e2 * sin * sin);
            double t = tan * tan;
            double c = ep2 * cos * cos;
            double a = cos * (longitude * Math.PI / 180 - lambda0);
            double m = A * ((1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256) * phi
                - (3 * e2 / 8 + 3 * e4 / 32 + 45 * e6 / 1024) * Math.Sin(2 * phi)
                + (15 * e4 / 256 + 45 * e6 / 1024) * Math.Sin(4 * phi)
                - 35 * e6 / 3072 * Math.Sin(6 * phi));

            double easting = K0 * n * (a + (1 - t + c) * Math.Pow(a, 3) / 6
                + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(a, 5) / 120) + 500000;
            double northing = K0 * (m + n * tan * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24
                + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(a, 6) / 720));
            return new UtmCoordinate { Easting = easting, Northing = latitude < 0 ? northing + 10000000 : northing };
        }
    }
}
