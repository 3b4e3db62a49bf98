namespace Garvobex.Interoperability.Library.Dasap.Protocol.Logic
{
}
