using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	/// <summary>
	/// Class for holding names of registers contained within a trend, snapshot, heartbeat or producing log.
	/// </summary>
	public class MachineLogset
	{
		#region Public members
		/// <summary>Names of registers contained in log.</summary>
		public string[] RegisterNames;
		#endregion Public members

		/// <summary>
		/// Constructor with register names.
		/// </summary>
		/// <param name="registerNames">Names of registers to be contained in log.</param>
		public MachineLogset(string[] registerNames)
		{
			// The caller's array itself is stored, so later changes to it show up here.
			RegisterNames = registerNames;
		}

		/// <summary>
		/// Constructor with serialized logset.
		/// <para>Format: RegisterName1;RegisterName2</para>
		/// </summary>
		/// <param name="serializedStringObj"></param>
		public MachineLogset(object serializedStringObj)
		{
			// A null argument yields no names. Empty entries are dropped, so "a;;b;" gives two
			// names, and a name containing ';' does not survive a round trip.
			RegisterNames = Convert.ToString(serializedStringObj).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Serialize members to a string.
		/// <para>Format: RegisterName1;RegisterName2</para>
		/// </summary>
		/// <returns>Serialized string.</returns>
		public string Serialize()
		{
			// Null and empty arrays both serialize to "".
			string retString = "";

			if (RegisterNames != null)
			{
				if (RegisterNames.Length > 0)
				{
					for(int i = 0; i < RegisterNames.Length; i++)
					{
						if (i != 0)
							retString += ";";
						retString += RegisterNames[i];
					}
				}
			}

			return retString;
		}
	}
}
