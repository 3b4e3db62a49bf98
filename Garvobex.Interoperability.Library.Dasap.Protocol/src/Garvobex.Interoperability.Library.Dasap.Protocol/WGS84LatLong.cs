/*
 * Holds a geographic position as latitude and longitude in radians plus a height, with the degree
 * properties converting on each access. ToWGS84XYZ maps the position onto Earth-centred Cartesian
 * coordinates using the WGS84 equatorial radius and eccentricity. The static distance and
 * metre-to-degree helpers treat the Earth as a sphere of mean radius.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class WGS84LatLongClass
    {
        /// <summary>
        /// Mean radius in metres, 6,371 km, used by the spherical helpers rather than the
        /// ellipsoid.
        /// </summary>
        const double MEAN_EARTH_RADIUS = 6.371e6;
        const double DEGREES_FOR_CIRCLE = 360;

        /// <summary>
        /// The angles are stored in radians. Height is added to radii in metres, so it must be in
        /// metres.
        /// </summary>
        double latRad, longRad, height;

        /// <summary>
        /// Example: setting 90 stores π/2, and reading it back gives 90.
        /// </summary>
        public double LatDeg
        {
            get { return latRad * 180 / System.Math.PI; }
            set { latRad = value / 180 * System.Math.PI; }// in rad
        }

        public double LongDeg
        {
            get { return longRad * 180 / System.Math.PI; }
            set { longRad = value / 180 * System.Math.PI; } // in rad
        }

        public double LatRad
        {
            get { return latRad; }
            set { latRad = value; }// in rad
        }

        public double LongRad
        {
            get { return longRad; }
            set { longRad = value; } // in rad
        }

        public double Height
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// Prime vertical radius N = a / sqrt(1 - e² sin² lat). At latitude 0, longitude 0 and
        /// height 0, N = 6378137, which gives X = 6378137, Y = 0 and Z = 0.
        /// </summary>
        public WGS84XYZClass ToWGS84XYZ()
        {
            double EQUATOR_RADIUS = 6378137; // in meter
            double ECCENTRICITY_SQUARED = 6.69438000229e-3;
            WGS84XYZClass xyzpos = new WGS84XYZClass();
            double squareRoot = System.Math.Sqrt(1 -
                (ECCENTRICITY_SQUARED * (System.Math.Sin(latRad) *
                System.Math.Sin(latRad))));
            double primeVerticalRadius = EQUATOR_RADIUS / squareRoot;
            xyzpos.X = (primeVerticalRadius + height) * System.Math.Cos(latRad) * System.Math.Cos(longRad);
            xyzpos.Y = (primeVerticalRadius + height) * System.Math.Cos(latRad) * System.Math.Sin(longRad);
            xyzpos.Z = (primeVerticalRadius * (1 - ECCENTRICITY_SQUARED) + height) * System.Math.Sin(latRad); // In WGS-documentation this formula is used
            return xyzpos;
        }

        public string ToRadString()
        {
            return string.Format("Lat={0} rad, Long={1} rad, Alt={2}", LatRad, LongRad, Height);
        }

        public string ToDegString()
        {
            return string.Format("Lat={0} deg, Long={1} deg, Alt={2}", LatDeg, LongDeg, Height);
        }

        /// <summary>
        /// Result in metres along the sphere. Example: two points 1° of latitude apart on one
        /// meridian give 6371000 × π/180 ≈ 111195 m.
        /// </summary>
        public static double CalculateDistanceHaversine(WGS84LatLongClass p1, WGS84LatLongClass p2)
        {
            // The haversine formula determines the great-circle distance between two points on a sphere given their longitudes and latitudes. 
            // Both angles are in rad.
            double R = MEAN_EARTH_RADIUS;
            double dLat = p2.LatRad - p1.LatRad;
            double dLon = p2.LongRad - p1.LongRad;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(p1.LatRad) * Math.Cos(p2.LatRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return R * c;
        }

        /// <returns>Degrees</returns>
        public static double GetLongitudialDegreesForMeters(double meters, WGS84LatLongClass position)
        {
            // Divides by the radius of the parallel, R·cos(lat). Example: at 60° latitude, 1000 m
            // gives 1000 / 3185500 rad ≈ 0.018°. The result grows without bound toward the poles.
            return meters / (System.Math.Cos(position.LatDeg * 2.0 * System.Math.PI / DEGREES_FOR_CIRCLE) * MEAN_EARTH_RADIUS) * DEGREES_FOR_CIRCLE / (2.0 * System.Math.PI);
        }

        /// <returns>Degrees</returns>
        public static double GetLatitudialDegreesForMeters(double meters, WGS84LatLongClass position)
        {
            // Ignores the position, because meridians have the same spherical radius everywhere.
            // Example: 111195 m gives about 1°.
            return meters / MEAN_EARTH_RADIUS * (180.0 / System.Math.PI);
        }        
    }
}
