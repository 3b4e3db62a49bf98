namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// This class contains helper structs for the OTAProtocol.
    /// </summary>
    public class OTAProtocolTypes
    {
    public enum MailFormatType
    {
	    /// <summary>
	    /// Every non-default value is a distinct power of two, while mftUnknown (-1) and mftDefault
	    /// (0) sit outside that set.
	    /// </summary>
	    mftUnknown = -1,
            mftDefault = 0,
            //base64, binary message
            mftBase64BinaryMessage = 1, 
            //base64, binary report/compound message
            mftBase64BinaryReport = 2,
            mftBase64TextMessage = 4,
            mftTextGlobalgram = 8,
            mftStandardText = 16
    }
    }
}
