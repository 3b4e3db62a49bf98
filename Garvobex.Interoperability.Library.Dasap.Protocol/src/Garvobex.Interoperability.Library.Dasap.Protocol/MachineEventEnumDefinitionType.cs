namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	/// <summary>
	/// Machine event enum definition
	/// </summary>
	public class MachineEventEnumDefinitionType
	{
		/// <summary>
		/// Maps one integer event value to its description text.
		/// </summary>
		public int EnumValue;
		public string Description;

		public MachineEventEnumDefinitionType()
		{
		}
	}

	/// <summary>
	/// Contains an array of event enum definition for one specific language
	/// </summary>
	public class MachineEventLocaleEnumDefinitionType
	{
		public string LanguageCode;
		/// <summary>
		/// Null until assigned. Holds the definitions for LanguageCode only.
		/// </summary>
		public MachineEventEnumDefinitionType[] MachineEventLocaleEnumDefinitions;

		public MachineEventLocaleEnumDefinitionType()
		{
		}
	}
}
