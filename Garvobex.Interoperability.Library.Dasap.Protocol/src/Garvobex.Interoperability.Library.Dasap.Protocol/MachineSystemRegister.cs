/*
 * Maps the built-in system register enum to names and definitions. GetType resolves a name string
 * back to the enum and GetName goes the other way. GetRegisterDefinition returns a new
 * MachineRegisterDefinitionType with shared defaults (read-only, hidden from the customer,
 * non-array, non-node, Artiq domain, line graph, unscaled). Each case then overrides name,
 * description, data type, unit and decimal count, and the statistics cases also change the graph
 * type. Any register without a case throws ArgumentException.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Class defining properties for each ARTIQ register..
    /// </summary>
    public class MachineSystemRegister
    {
        /// <summary>
        /// Get system register from a string
        /// </summary>
        /// <param name="systemRegisterName">Name of register</param>
        /// <param name="type">Register type</param>
        /// <returns></returns>
        public static bool GetType(string systemRegisterName, out MachineSystemRegisterType type)
        {
            // On no match the method returns false and leaves type at ArtiqIdleState, which is
            // itself a real member, so callers must test the return value and not the out value.
            bool success = false;
            type = MachineSystemRegisterType.ArtiqIdleState;
            string[] registerNames = Enum.GetNames(typeof(MachineSystemRegisterType));
            // The comparison is exact and case-sensitive, so "artiqIdleState" or a null name
            // matches nothing and returns false, even though Enum.Parse below ignores case.
            foreach (string check in registerNames)
            {
                if (check == systemRegisterName)
                {
                    // Parsing the exact member name just found cannot fail, so the ignoreCase flag
                    // has no effect here.
                    type = (MachineSystemRegisterType)Enum.Parse(typeof(MachineSystemRegisterType), check, true);
                    success = true;
                    break;
                }
            }
            return success;
        }        
        /// <summary>
        /// Get name of system register
        /// </summary>
        /// <param name="systemRegister">System register</param>
        /// <returns></returns>
		public static string GetName(MachineSystemRegisterType systemRegister)
		{
			// Returns null for a value with no member, which then appears as empty quotes in
			// GetRegisterDefinition's default-case message.
			return Enum.GetName(typeof(MachineSystemRegisterType), systemRegister);
		}
        /// <summary>
        /// Get all register definitions
        /// </summary>
        /// <param name="systemRegister">System register</param>
        /// <returns></returns>
		public static MachineRegisterDefinitionType GetRegisterDefinition(MachineSystemRegisterType systemRegister)
		{
			// Fields not assigned here or in a case keep their declared defaults: AreMinMaxValid
			// false, NodeIndex and ViewOrder 0, EnumDefs null, and AddHistory set to AddHistory by
			// its initializer.
			MachineRegisterDefinitionType retVal = new MachineRegisterDefinitionType();

			// init defaults
			retVal.DefaultGraphType = MachineRegisterGraphType.LineGraph;
			retVal.PresentationScaling = false;
			retVal.PresentationScale = 1.0;
			retVal.PresentationOffset = 0.0;
			// No case changes RegisterAccess or VisibleForCustomer, so every system register is
			// read-only and hidden from customers.
			retVal.RegisterAccess = MachineRegisterAccessType.ReadOnly;
			retVal.VisibleForCustomer = false;
			retVal.IsArray = false;
			retVal.ArraySize = 0;
			retVal.IsNodeRegister = false;
			retVal.Domain = MachineDomainType.Artiq;

			// Each case must set RegisterName itself, because unlike the M2M XML register builder
			// the name is not assigned before the switch.
			switch (systemRegister)
			{
				#region Trend related
				// Trend configuration and the logset registers use the dedicated TrendConfig and
				// Logset data types rather than String.
				case MachineSystemRegisterType.ArtiqTrendConfig:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Trend configuration";
					retVal.DataType = MachineDataType.TrendConfig;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqTrendLogset:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Trend logset";
					retVal.DataType = MachineDataType.Logset;
					retVal.Unit = "";
					retVal.DecimalCount = 0;
					break;
				#endregion Trend related

                #region Snapshot related
		        case MachineSystemRegisterType.ArtiqSnapshotLogset:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Snapshot logset";
					retVal.DataType = MachineDataType.Logset;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
		        #endregion Snapshot related

                #region Producing related
                case MachineSystemRegisterType.ArtiqProducingLogset:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Producing logset";
					retVal.DataType = MachineDataType.Logset;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
                case MachineSystemRegisterType.ArtiqHeartbeatLogset:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Heartbeat logset";
					retVal.DataType = MachineDataType.Logset;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
                // Both interval registers hold unsigned 32-bit whole seconds with unit "s" and
                // DecimalCount 0, so a value of 300 reads as 300 s.
                case MachineSystemRegisterType.ArtiqHeartbeatInterval:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Heartbeat interval";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = "s";
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqProducingInterval:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Producing interval";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = "s";
                    retVal.DecimalCount = 0;
					break;
				#endregion Producing related

				#region Stop reason related
				// Stop reason is a numeric UInt32 code, with a separate Boolean register saying
				// whether the stop is equipment related.
				case MachineSystemRegisterType.ArtiqStopReason:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Stop reason";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqStopReasonIsEquipmentRelated:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Stop is equipment related";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = "";
                    retVal.DecimalCount = 0;
					break;
				// Idle, producing and stopped states are Booleans, matching the State events for
				// the same conditions in MachineSystemEvent.
				case MachineSystemRegisterType.ArtiqIdleState:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Idle state";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqProducingState:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Producing state";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqStoppedState:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Stopped state";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					break;
				#endregion Stop reason related

                #region Machine Info
                // The braces around this case and a few others only form a scope; the break after
                // them behaves the same as in the unbraced cases.
                case MachineSystemRegisterType.ArtiqClientVersion:
		        {
                    retVal.RegisterName = GetName(systemRegister);
                    retVal.Description = "Client version";
                    retVal.DataType = MachineDataType.String;
                    retVal.Unit = "";
                    retVal.DecimalCount = 0;
		        }
		        break;
                case MachineSystemRegisterType.ArtiqRequestLogsetData:
		        {
                    retVal.RegisterName = GetName(systemRegister);
                    retVal.Description = "Request logset";
                    retVal.DataType = MachineDataType.String;
                    retVal.Unit = "";
                    retVal.DecimalCount = 0;  
		        }
                    break;
                case MachineSystemRegisterType.ArtiqMachineType:
		        {
                    retVal.RegisterName = GetName(systemRegister);
                    retVal.Description = "Machine type";
                    retVal.DataType = MachineDataType.String;
                    retVal.Unit = "";
                    retVal.DecimalCount = 0;
		        }
                    break;
                #endregion

               #region Event/Variable definition and value requests
                // Requests for all event definitions and all register definitions are held as
                // Boolean registers with no unit.
                case MachineSystemRegisterType.ArtiqRequestAllEventDefinitions:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Request all event definitions";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqRequestAllRegisterDefinitions:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Request all register definitions";
					retVal.DataType = MachineDataType.Boolean;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					break;
				#endregion Event/Variable definition and Value requests

				#region Statistics and status inside Artiq
				// Maintenance cost is a Double with DecimalCount 0 and a SumDelta bar graph, the
				// same graph type as the daily counters, while the total counters use plain
				// GroupBySum.
				case MachineSystemRegisterType.ArtiqAccumulatedMaintenanceCost:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Accumulated maintenance cost";
					retVal.DataType = MachineDataType.Double;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					retVal.DefaultGraphType = MachineRegisterGraphType.BarGraphGroupBySumDelta;
					break;
				// Totals and daily counts are all UInt32; only the graph type separates the totals
				// (GroupBySum) from the daily figures (GroupBySumDelta).
				case MachineSystemRegisterType.ArtiqTotalInsertedRegisters:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Total stored parameters";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					retVal.DefaultGraphType = MachineRegisterGraphType.BarGraphGroupBySum;
					break;
				case MachineSystemRegisterType.ArtiqTotalInsertedRegisterArrays:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Total stored parameter arrays";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					retVal.DefaultGraphType = MachineRegisterGraphType.BarGraphGroupBySum;
					break;
				case MachineSystemRegisterType.ArtiqDailyInsertedRegisters:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Daily stored parameters";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					retVal.DefaultGraphType = MachineRegisterGraphType.BarGraphGroupBySumDelta;
					break;
				case MachineSystemRegisterType.ArtiqDailyInsertedRegisterArrays:
				    retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Daily stored parameter arrays";
					retVal.DataType = MachineDataType.UInt32;
					retVal.Unit = ""; 
                    retVal.DecimalCount = 0;
					retVal.DefaultGraphType = MachineRegisterGraphType.BarGraphGroupBySumDelta;
					break;
                case MachineSystemRegisterType.ArtiqExternalIpAddress:
		        {
                    retVal.RegisterName = GetName(systemRegister);
                    retVal.Description = "External IP Address";
                    retVal.DataType = MachineDataType.String;
                    retVal.Unit = "";
                    retVal.DecimalCount = 0;
		        }
		        break;
                #endregion Statistics and status inside Artiq
				// The meter reading sits outside the regions above and is a Double in km with
				// DecimalCount 0.
				case MachineSystemRegisterType.ArtiqMachineMeterReading:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Meter reading";
					retVal.DataType = MachineDataType.Double;
					retVal.Unit = "km";
					retVal.DecimalCount = 0;
					break;
				// Alarm acknowledge and process failure message use AnsiString rather than String,
				// and they set Unit to string.Empty, which equals the "" used elsewhere.
				case MachineSystemRegisterType.ArtiqAlarmAck:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Alarm acknowledge registry ";
					retVal.DataType = MachineDataType.AnsiString;
					retVal.Unit = string.Empty;
					retVal.DecimalCount = 0;
					break;
				case MachineSystemRegisterType.ArtiqProcessFailureMessage:
					retVal.RegisterName = GetName(systemRegister);
					retVal.Description = "Process failure message";
					retVal.DataType = MachineDataType.AnsiString;
					retVal.Unit = string.Empty;
					retVal.DecimalCount = 0;
					break;
                default:
					// Reached for any member without a case; for a value with no member, GetName
					// returns null and the message shows empty quotes.
					throw new ArgumentException(string.Format("Register definition for '{0}' not implemented!", GetName(systemRegister)));
			}
			// Each call returns a new object, so callers may change it without affecting later
			// definitions.
			return (retVal);
		}
    }
}
