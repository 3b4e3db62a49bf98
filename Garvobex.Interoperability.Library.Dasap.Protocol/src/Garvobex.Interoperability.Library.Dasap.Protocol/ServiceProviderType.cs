namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// The kind of DASAP unit that provides a service (one byte on the wire).
    /// </summary>
    public enum ServiceProviderType : byte
    {
        Undefined = 0,
        Gateway = 1,
        Machine = 2,
        MobilePickupPoint = 3,
        ModemPickupPoint = 4,
        /// <summary>
        /// Shares value 3 with MobilePickupPoint, so the two can't be told apart once encoded.
        /// </summary>
        MobileApplication = MobilePickupPoint,
        RemoteOperation = 6
    }
}
