/*
 * Byte codes that identify OTA message kinds. Each request uses a code from 0x01 to 0x0E, and its
 * response is the same code with the high bit set, so response = request | 0x80 (for example,
 * PutRegisterRequest 0x02 pairs with PutRegisterResponse 0x82). The second group adds aliases with
 * the same numeric values, so both names compare equal and map to the same byte.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// The byte base type fixes each code to one octet, and with the response bit at 0x80, request
    /// codes must stay below 0x80 to keep each pair distinct.
    /// </summary>
    public enum OtaMessageType : byte
    {
        /// <summary>
        /// Default value for this type, should never have been set in a valid message.
        /// </summary>
        Undefined = 0x00,

        // Get register
        GetRegisterRequest = 0x01,
        /// <summary>
        /// Response code for 0x01 is 0x01 | 0x80 = 0x81, and every later pair follows the same
        /// rule.
        /// </summary>
        GetRegisterResponse = 0x81,
        PutRegisterRequest = 0x02,
        PutRegisterResponse = 0x82,
        GetCmIdRequest = 0x03,
        GetCmIdResponse = 0x83,
        PutMachineEventDefinitionRequest = 0x04,
        PutMachineEventDefinitionResponse = 0x84,
        PutMachineRegisterDefinitionRequest = 0x05,
        PutMachineRegisterDefinitionResponse = 0x85,
        PutMachineRegisterEnumDefinitionRequest = 0x06,
        PutMachineRegisterEnumDefinitionResponse = 0x86,
        PutMachineEventReportRequest = 0x07,
        PutMachineEventReportResponse = 0x87,
        GetUtcDateTimeRequest = 0x08,
        GetUtcDateTimeResponse = 0x88,
        GetMachineRegisterRequest = 0x09,
        GetMachineRegisterResponse = 0x89,
        PutMachineRegisterRequest = 0x0A,
        PutMachineRegisterResponse = 0x8A,
        PutMachineRegisterReportRequest = 0x0B,
        PutMachineRegisterReportResponse = 0x8B,
        // Transition messages to the new OTA protocol using localeIds.
        PutMachineEventLocaleDefinitionRequest = 0x0C,
        /// <summary>
        /// Codes 0x0C to 0x0E have no alias in the lower group.
        /// </summary>
        PutMachineEventLocaleDefinitionResponse = 0x8C,
        PutMachineRegisterLocalDefinitionRequest = 0x0D,
        PutMachineRegisterLocalDefinitionResponse = 0x8D,
        PutMachineRegisterLocaleEnumDefinitionRequest = 0x0E,
        PutMachineRegisterLocaleEnumDefinitionResponse = 0x8E,
        // Names the message classes use for the members above.
        OtaGetRegisterRequest = GetRegisterRequest,
        OtaGetRegisterResponse = GetRegisterResponse,
        OtaPutRegisterRequest = PutRegisterRequest,
        OtaPutRegisterResponse = PutRegisterResponse,
        OtaGetCmIdRequest = GetCmIdRequest,
        OtaGetCmIdResponse = GetCmIdResponse,
        OtaGetUtcDateTimeRequest = GetUtcDateTimeRequest,
        OtaGetUtcDateTimeResponse = GetUtcDateTimeResponse,
        MachineEvent_DefinitionRequest = PutMachineEventDefinitionRequest,
        MachineEvent_DefinitionResponse = PutMachineEventDefinitionResponse,
        MachineRegister_DefinitionRequest = PutMachineRegisterDefinitionRequest,
        MachineRegister_DefinitionResponse = PutMachineRegisterDefinitionResponse,
        MachineRegister_EnumerationDefinitionRequest = PutMachineRegisterEnumDefinitionRequest,
        MachineRegister_EnumerationDefinitionResponse = PutMachineRegisterEnumDefinitionResponse,
        MachineEvent_ReportRequest = PutMachineEventReportRequest,
        MachineEvent_ReportResponse = PutMachineEventReportResponse,
        GetMachineRegister_Request = GetMachineRegisterRequest,
        GetMachineRegister_Response = GetMachineRegisterResponse,
        PutMachineRegister_Request = PutMachineRegisterRequest,
        PutMachineRegister_Response = PutMachineRegisterResponse,
    }
}
