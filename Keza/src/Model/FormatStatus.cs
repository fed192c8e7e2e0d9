/*
 * Tracks which toggle formats are currently active by keeping a nesting count per flag type, so
 * overlapping on/off toggles of the same flag balance out.
 */
using System.Collections.Generic;

namespace Keza.Model
{
	public class FormatStatus
	{
		Dictionary<ToggleFormatFlagType, int> formatStatusDictionary = new Dictionary<ToggleFormatFlagType, int>();
		public FormatStatus ()
		{
		}

		public void ProcessFlag(ToggleFormatFlag flag)
		{
			if (!formatStatusDictionary.ContainsKey(flag.flag))
				formatStatusDictionary[flag.flag] = 0;
			// A turning-on flag adds one and a turning-off flag subtracts one, so on, on, off
			// leaves a count of 1 and IsOn stays true.
			formatStatusDictionary[flag.flag] += flag.isTurningOn ? 1 : -1;
		}

		public bool IsOn(ToggleFormatFlagType flagType)
		{
			return formatStatusDictionary.ContainsKey (flagType) && formatStatusDictionary[flagType] > 0;
		}

		public void Reset()
		{
			formatStatusDictionary.Clear ();
		}
	}
}
