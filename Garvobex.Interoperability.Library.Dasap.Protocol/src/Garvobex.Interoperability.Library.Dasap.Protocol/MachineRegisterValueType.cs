using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{   
    /// <summary>
    /// Machine register value
    /// </summary>
    public struct MachineRegisterValueType
    {     
        /// <summary>
        /// Register name
        /// </summary>
	public string RegisterName;
        /// <summary>
        /// If this is a node register the machine may send it for more than one node...
        /// </summary>
	public int NodeIndex;        
        /// <summary>
        /// The register DataType
        /// </summary>
	public MachineDataType DataType;        
        /// <summary>
        /// Register Quality
        /// </summary>
	public MachineRegisterQualityType Quality;        
        /// <summary>
        /// Possibility to override value in this register with meta data...
        /// </summary>
		public object RegisterMetaInfo;        
        /// <summary>
        /// Values
        /// </summary>
	public object[] Values;

        /// <summary>
	/// When debugging, register values are converted to a string by calling <code>ToString()</code>.
	/// In case of DateTime values in UTC, this method is typically overridden to show the corresponding
	/// local time.
	/// </summary>
	/// <returns>String representation of the value of the object.</returns>
        public override string ToString()
        {
            // Empty when Values is null or empty. Only the first element is shown, so an array
            // value displays as its first item. Example: RegisterName "Command", NodeIndex 0,
            // DataType String and Values[0] "start" give "Command:0:String=start".
            string str = "";
            if(Values != null && Values.Length>0)
            {
				str = String.Format("{0}:{1}:{2}={3}",RegisterName,NodeIndex,DataType,Values[0]);
            }
            return str;
        }
    }

	/// <summary>
	/// Encapsulates a MachineRegisterValueType with the additional info to allow short style value without
	/// the register name (machineId, registerId instead of machineId, registerName).
	/// </summary>
    public class MachineRegisterValue
    {
		/// <summary>
		/// If true, Artiq attempts to find a MachineRegisterId corresponding to the RegisterName.
		/// </summary>
	    public bool DoMachineRegisterLookup { get; set; }
		/// <summary>
		/// Artiq MachineId.
		/// </summary>
	    public int MachineId { get; set; }
		/// <summary>
		/// Name of register.
		/// </summary>
	    public string RegisterName { get; set; }
		/// <summary>
		/// NodeIndex. If register doesn't have any nodes, eg. static node, this variable serves no purpose and should not be used.
		/// </summary>
	    public int NodeIndex { get; set; }
		/// <summary>
		/// Artiq attempts to find the MachineRegisterId corresponding to the MachineRegisterName. If MachineRegisterId has been
		/// attained somewhere else, it can be set directly for faster processing.
		/// </summary>
	    public int MachineRegisterId { get; set; }
		/// <summary>
		/// UTC time when this particular value was created for its source.
		/// </summary>
	    public System.DateTime UtcTime { get; set; }
		/// <summary>
		/// Value wanted to be sent to M2M Xml.
		/// </summary>
	    public object Value { get; set; }

		/// <summary>
		/// Constructor with register value and id.
		/// </summary>
		/// <param name="machineId">Id of the machine which the register value is for.</param>
		/// <param name="machineRegisterId">Id of the register which the value is for.</param>
		/// <param name="utcTime">UTC time when this particular value was created for its source.</param>
		/// <param name="value">Value to be sent.</param>
	    public MachineRegisterValue(int machineId, int machineRegisterId, System.DateTime utcTime, object value)
	    {
	        // Id-based form. The register id is already known, so RegisterName stays null,
	        // NodeIndex is 0 and no lookup is requested.
	        MachineId = machineId;
	        MachineRegisterId = machineRegisterId;
            RegisterName = null;
	        NodeIndex = 0;
	        UtcTime = utcTime;
	        Value = value;

		    DoMachineRegisterLookup = false;
	    }
		/// <summary>
		/// Constructor with register value and name.
		/// </summary>
		/// <param name="machineId">Id of the machine which the register value is for.</param>
		/// <param name="registerName">Name of the register which the value is for.</param>
		/// <param name="utcTime">UTC time when this particular value was created for its source.</param>
		/// <param name="value">Value to be sent.</param>
		public MachineRegisterValue(int machineId, string registerName, System.DateTime utcTime, object value)
			: this(machineId, registerName, 0, utcTime, value)
        {
        }

		/// <summary>
		/// Constructor with register value, name and possible nodeIndex.
		/// </summary>
		/// <param name="machineId">Id of the machine which the register value is for.</param>
		/// <param name="registerName">Name of the register which the value is for.</param>
		/// <param name="nodeIndex">NodeIndex. If register doesn't have any nodes, eg. static node, this variable serves no purpose and should not be used.</param>
		/// <param name="utcTime">UTC time when this particular value was created for its source.</param>
		/// <param name="value">Value to be sent.</param>
	    public MachineRegisterValue(int machineId, string registerName, int nodeIndex, System.DateTime utcTime, object value)
	    {
	        MachineId = machineId;
	        RegisterName = registerName;
	        NodeIndex = nodeIndex;
	        // -1 marks the register id as unknown until the lookup by RegisterName fills it.
	        MachineRegisterId = -1;
	        UtcTime = utcTime;
	        Value = value;

		    // Name-based values always request the register lookup, including the one built
		    // through the four-argument constructor.
		    DoMachineRegisterLookup = true;
	    }
    }

	/// <summary>
	/// Constant definitions for number of decimals..
	/// </summary>
	public class MachineRegisterNumberOfDecimals
	{
		/// <summary>
		/// Uses 255, the largest value a byte can hold, for UNDEFINED.
		/// </summary>
		public const byte UNDEFINED = 255;
	}
}
