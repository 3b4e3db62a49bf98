namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// A UDP socket bound to one local address.
    /// </summary>
    public interface IUdpClientServer
    {
    }
}
