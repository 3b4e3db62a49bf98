using System;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using Xunit;

namespace Mpup.Tests
{
    public class OtaCodecTests
    {
        /// <summary>
        /// Every message goes into a single serialized stream; only the out array of Deserialize is
        /// used, and its return value is ignored.
        /// </summary>
        private static OtaMessageBase[] RoundTrip(params OtaMessageBase[] messages)
        {
            OtaMessageFormatter.Deserialize(OtaMessageFormatter.Serialize(messages), out OtaMessageBase[] back);
            return back;
        }

        [Fact]
        public void RegisterReportEventDefinitionAndEnumDefinitionComeBackEqual()
        {
            // A DateTime without a kind, which must come back equal to the one sent.
            var time = new DateTime(2026, 12, 10, 8, 30, 15);
            var registers = new[]
            {
                new MachineRegister("Version", 0, MachineDataType.CHARN, new object[] { "0.9.1" }),
                new MachineRegister("Count", 2, MachineDataType.Int32, new object[] { 42, -7 }),
            };
            // Three different message types are encoded together in one stream.
            var back = RoundTrip(
                new OtaPutMachineRegisterReportRequest(false, time, registers),
                new OtaPutMachineEventDefinitionRequest("ArtiqStartupEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Application start"),
                new OtaPutMachineRegisterEnumDefinitionRequest("Mode", new[] { new EnumerationValue { value = 1, Description = "Idle" }, new EnumerationValue { value = -2, Description = "Run" } }));

            // All three come back, in the order they were sent.
            Assert.Equal(3, back.Length);
            var report = Assert.IsType<OtaPutMachineRegisterReportRequest>(back[0]);
            Assert.Equal(time, report.MachineTimeStamp);
            Assert.Equal("Version", report.MachineRegisters[0].MachineRegisterName);
            // A register sent as CHARN comes back with the data type String.
            Assert.Equal(MachineDataType.String, report.MachineRegisters[0].DataType);
            Assert.Equal("0.9.1", report.MachineRegisters[0].Values[0]);
            Assert.Equal(2, report.MachineRegisters[1].NodeIndex);
            // The two Int32 values come back as boxed ints in the same order.
            Assert.Equal(new object[] { 42, -7 }, report.MachineRegisters[1].Values);

            var definition = Assert.IsType<OtaPutMachineEventDefinitionRequest>(back[1]);
            Assert.Equal("ArtiqStartupEvent", definition.MachineEventName);
            Assert.Equal(OtaPutMachineEventDefinitionRequest.MachineEventType.Event, definition.EventType);
            Assert.Equal("Application start", definition.EventDescription);

            var enumeration = Assert.IsType<OtaPutMachineRegisterEnumDefinitionRequest>(back[2]);
            Assert.Equal("Mode", enumeration.MachineRegisterName);
            // Enumeration values are compared as shorts, which includes the negative value -2.
            Assert.Equal(new short[] { 1, -2 }, Array.ConvertAll(enumeration.Enumeration, e => e.value));
            Assert.Equal(new[] { "Idle", "Run" }, Array.ConvertAll(enumeration.Enumeration, e => e.Description));
        }

        [Fact]
        public void GetRegisterRequestWithSequenceNumberIsReadAsGetRegisterRequest()
        {
            // Register id 7 with sequence number 3; it must decode as a single
            // OtaGetRegisterRequest.
            var back = RoundTrip(new OtaGetRegisterRequest(7, 3));

            var request = Assert.IsType<OtaGetRegisterRequest>(Assert.Single(back));
            Assert.Equal(7u, request.RegisterId);
            Assert.Equal(3, request.MessageSequenceNumber);
        }

        [Fact]
        public void RegisterGetResponseAndPutRequestComeBackEqualAloneAndInAStream()
        {
            // Register data of three widths: 2 bytes from a short, 4 from an int and 8 from a
            // double.
            foreach (var value in new[] { BitConverter.GetBytes((short)-5), BitConverter.GetBytes(70000), BitConverter.GetBytes(2.5) })
            {
                // null selects the constructors without a sequence number, and 79 selects those
                // with one.
                foreach (var sequenceNumber in new int?[] { null, 79 })
                {
                    var response = sequenceNumber == null
                        ? new OtaGetRegisterResponse(70001, OtaExecutionStatusType.FailedGeneral, value)
                        : new OtaGetRegisterResponse(70001, OtaExecutionStatusType.FailedGeneral, value, sequenceNumber.Value);
                    // The two put constructors take their arguments in different orders: (id,
                    // flag, data) and (id, data, flag, sequence number).
                    var put = sequenceNumber == null
                        ? new OtaPutRegisterRequest(70002, true, value)
                        : new OtaPutRegisterRequest(70002, value, true, sequenceNumber.Value);
                    // Get requests placed between the put and the response check that message
                    // boundaries survive variable-length data; the last element must still decode
                    // with register id 8.
                    var stream = RoundTrip(put, new OtaGetRegisterRequest(7, 3), response, new OtaGetRegisterRequest(8, 4));
                    Assert.Equal(4, stream.Length);
                    Assert.Equal(8u, Assert.IsType<OtaGetRegisterRequest>(stream[3]).RegisterId);

                    // Each response is checked twice: decoded alone and taken from the mixed
                    // stream.
                    foreach (var back in new[] { Assert.Single(RoundTrip(response)), stream[2] })
                    {
                        var backResponse = Assert.IsType<OtaGetRegisterResponse>(back);
                        // The data length is passed in, and the result must equal the sequence
                        // number sent: null without one, or 79 with one, for every data width.
                        Assert.Equal(sequenceNumber, backResponse.GetMessageSequenceNumber(value.Length));
                        Assert.Equal(70001u, backResponse.RegisterId);
                        Assert.Equal(OtaExecutionStatusType.FailedGeneral, backResponse.ExecutionStatus);
                        Assert.Equal(value, backResponse.RegisterData);
                    }
                    // The put request gets the same two checks, alone and from the stream.
                    foreach (var back in new[] { Assert.Single(RoundTrip(put)), stream[0] })
                    {
                        var backPut = Assert.IsType<OtaPutRegisterRequest>(back);
                        Assert.Equal(sequenceNumber, backPut.GetMessageSequenceNumber(value.Length));
                        Assert.Equal(70002u, backPut.RegisterId);
                        Assert.True(backPut.RequestResponse);
                        Assert.Equal(value, backPut.RegisterData);
                    }
                }
            }
        }

        [Fact]
        public void MachineModelGivesSystemDefinitionsByName()
        {
            // Lookup by name returns true and gives the enum value that the register definition is
            // then fetched with.
            Assert.True(MachineSystemRegister.GetType("ArtiqHeartbeatInterval", out MachineSystemRegisterType register));
            var registerDefinition = MachineSystemRegister.GetRegisterDefinition(register);
            Assert.Equal("ArtiqHeartbeatInterval", registerDefinition.RegisterName);
            Assert.Equal(MachineDataType.UInt32, registerDefinition.DataType);
            Assert.Equal("s", registerDefinition.Unit);
            // An unknown name returns false.
            Assert.False(MachineSystemRegister.GetType("NoSuchRegister", out _));
            Assert.Equal(MachineDataType.UInt32, MachineSystemRegister.GetRegisterDefinition(MachineSystemRegisterType.ArtiqTotalInsertedRegisters).DataType);

            // Enum.Parse takes the event name exactly as it is declared and throws if no member
            // has that name.
            var eventType = (MachineSystemEventType)Enum.Parse(typeof(MachineSystemEventType), "ArtiqMachineRegisterQuotaExeeded");
            var eventDefinition = MachineSystemEvent.GetEventDefinition(eventType);
            Assert.Equal("ArtiqMachineRegisterQuotaExeeded", eventDefinition.EventName);
            // The event definition carries the Artiq domain.
            Assert.Equal(MachineDomainType.Artiq, eventDefinition.EventDomain);
        }
    }
}
