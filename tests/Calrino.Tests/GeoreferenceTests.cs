using Calrino.RhinoPlugin.Services;
using Xunit;

namespace Calrino.Tests
{
    public class GeoreferenceTests
    {
        // Reference coordinates from PROJ (cs2cs, +proj=utm +datum=WGS84).
        [Theory]
        [InlineData(47.3769, 8.5417, 32, 465403.284, 5247150.839)]
        [InlineData(-33.8568, 151.2153, 56, 334900.570, 6252288.753)]
        public void ToUtm_MatchesPublishedCoordinatesInEachHemisphere(double lat, double lon, int zone, double easting, double northing)
        {
            Assert.Equal(zone, Georeference.ZoneFor(lon));
            var utm = Georeference.ToUtm(lat, lon, zone);
            Assert.Equal(easting, utm.Easting, 0.01);
            Assert.Equal(northing, utm.Northing, 0.01);
        }
    }
}
