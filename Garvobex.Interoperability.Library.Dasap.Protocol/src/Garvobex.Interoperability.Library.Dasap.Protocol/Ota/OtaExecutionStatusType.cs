/*
 * Byte-sized result codes: zero means success, and values one through five name distinct failure
 * reasons.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public enum OtaExecutionStatusType : byte
    {
        Success = 0,

        FailedGeneral = 1,

        FailedRegisterDoesNotExist = 2,

        FailedDataTypeMissMatch = 3,

        FailedOperationNotAllowed = 4,

        FailedRegisterHasNoInternalMapping = 5

    }
}
