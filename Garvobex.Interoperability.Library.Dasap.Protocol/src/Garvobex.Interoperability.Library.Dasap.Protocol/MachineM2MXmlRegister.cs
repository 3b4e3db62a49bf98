/*
 * Builds register definitions for MachineM2MXmlRegisterType values, using the enum member name as
 * the register name. GetRegisterDefinition fills the common defaults first and then overrides them
 * per register. Only RecieveCommand is defined, as a write-only string register; any other value
 * throws ArgumentException.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class MachineM2MXmlRegister
    {
        public static string GetName(MachineM2MXmlRegisterType register)
        {
            return Enum.GetName(typeof(MachineM2MXmlRegisterType), register);
        }

        /// <summary>
        /// The name is assigned before the switch, so it is set even on the throwing path;
        /// RegisterAccess starts as ReadOnly and only the RecieveCommand case changes it to
        /// WriteOnly.
        /// </summary>
        public static MachineRegisterDefinitionType GetRegisterDefinition(MachineM2MXmlRegisterType register)
        {
            MachineRegisterDefinitionType retVal = new MachineRegisterDefinitionType();

            retVal.RegisterName = GetName(register);
            retVal.DefaultGraphType = MachineRegisterGraphType.LineGraph;
            retVal.PresentationScaling = false;
            retVal.PresentationScale = 1.0;
            retVal.PresentationOffset = 0.0;
            retVal.RegisterAccess = MachineRegisterAccessType.ReadOnly;
            retVal.VisibleForCustomer = false;
            retVal.IsArray = false;
            retVal.ArraySize = 0;
            retVal.IsNodeRegister = false;
            retVal.Domain = MachineDomainType.Artiq;

            switch (register)
            {
                case MachineM2MXmlRegisterType.RecieveCommand:
                    retVal.Description = "Command";
                    retVal.DataType = MachineDataType.String;
                    retVal.Unit = "";
                    retVal.DecimalCount = 0;
                    retVal.RegisterAccess = MachineRegisterAccessType.WriteOnly;
                    break;
                default:
                    throw new ArgumentException(string.Format("Register definition for '{0}' not implemented!", GetName(register)));
            }
            return (retVal);
        }
    }
}
