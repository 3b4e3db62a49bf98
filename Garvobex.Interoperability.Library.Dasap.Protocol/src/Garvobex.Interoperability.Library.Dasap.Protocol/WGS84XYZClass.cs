namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Earth-centred, earth-fixed coordinates in metres.
    /// </summary>
    public class WGS84XYZClass
    {
        /// <summary>
        /// Filled by WGS84LatLongClass.ToWGS84XYZ. X and Y lie in the equatorial plane and Z points
        /// along the polar axis.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
