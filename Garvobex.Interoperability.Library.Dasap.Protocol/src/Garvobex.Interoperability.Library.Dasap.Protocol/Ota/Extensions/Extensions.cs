namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota.Extensions
{
}
