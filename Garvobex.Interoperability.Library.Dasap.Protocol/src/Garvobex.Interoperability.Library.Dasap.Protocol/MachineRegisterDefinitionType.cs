using Garvobex.Interoperability.Library.Dasap.Protocol;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Plain data holder. Only AddHistory has an initializer. Every other field starts at its
    /// default: null strings and EnumDefs, 0 for numbers, false for flags and the zero value for
    /// enums.
    /// </summary>
    public class MachineRegisterDefinitionType
	{
        /// <summary>
        /// Name of the register...
        /// </summary>
	public string RegisterName;
        /// <summary>
        /// Description of the register (can be used by presentation purposes)
        /// </summary>
        public string Description;        
        /// <summary>
        /// DataType used for register value representation
        /// </summary>
	public MachineDataType DataType;        
        /// <summary>
        /// Domain specific...
        /// </summary>
	public MachineDomainType Domain;
		/// <summary>
		/// Indicates that this register is a node register
		/// </summary>
        public bool IsNodeRegister;
        /// <summary>
        /// If IsNoteRegister=true, this variable contains the node index value
        /// </summary>
	    public int NodeIndex;
        /// <summary>
        /// Unit used or empty if not applicable
        /// </summary>
        public string Unit;
        /// <summary>
        /// Default number of decimals to use when presenting register values...
        /// -1 = when numeric only
        /// 0  = just a number
        /// &gt;0 = number of decimals
        /// </summary>
	public int DecimalCount;
        /// <summary>
        /// Access property
        /// </summary>
	public MachineRegisterAccessType RegisterAccess;
        /// <summary>
        /// Indicates if variable is only set internally...
        /// </summary>
	public bool VisibleForCustomer;
        /// <summary>
        /// Indicates if this value is an array
        /// </summary>
	public bool IsArray;
        /// <summary>
        /// If array, indicates array size...
        /// </summary>
	public int ArraySize;
        /// <summary>
        /// Default presentation graph type
        /// </summary>
	public MachineRegisterGraphType DefaultGraphType;
        /// <summary>
        /// Can Artiq server, scale the value by a defined scale factor....
        /// </summary>
	public bool PresentationScaling;
        /// <summary>
        /// Scale factor if PresentationScaling=true...
        /// </summary>
		public double PresentationScale;
        /// <summary>
        /// Offset value
        /// </summary>
	public double PresentationOffset;
        /// <summary>
        /// Indicates if supplied min- and max values should be used...
        /// </summary>
	public bool AreMinMaxValid;
        /// <summary>
        /// Minimum allowed value of register...
        /// </summary>
	public double MinAllowedValue;
        /// <summary>
        /// Maximum allowed value of register...
        /// </summary>
	public double MaxAllowedValue;
        /// <summary>
        /// (optional!) could be used for visualize absolute or relative rotational direction
        /// </summary>
	public MachineRegisterEnumDefinitionType[] EnumDefs;
        /// <summary>
        /// Value indicates a view order (optional)
        /// </summary>
	public int ViewOrder;
        /// <summary>
        /// The name of parent register
        /// </summary>
	public string ParentRegisterName;
        /// <summary>
        /// The type of parent register
        /// </summary>
	public MachineRegisterType RegisterType;
        /// <summary>
        /// The behavior of parent register
        /// </summary>
	public MachineRegisterBehaviorType RegisterBehavior;
        /// <summary>
        /// The register priority
        /// </summary>
	public MachineTransmissionPriorityType TransmissionPriority;
        /// <summary>
        /// External name 1
        /// </summary>
	public string ExternalName1;
        /// <summary>
        /// External name 2
        /// </summary>
	public string ExternalName2;
	/// <summary>
	/// Indicates if Register history will be used by ARTIQ (AddHistory) or not (NoAddHistory). Default value is AddHistory.
	/// </summary>
	public AddHistoryType AddHistory = AddHistoryType.AddHistory;

		/// <summary>
		/// Machine register definition type
		/// </summary>
		public MachineRegisterDefinitionType()
		{
		}
    }
}
