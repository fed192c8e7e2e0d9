/*
 * Describes one formatting marker: the text that opens it, the text that closes it, the toggle
 * flag it maps to, and three behaviour switches.
 */
namespace Keza.Model
{
	public class FormatTagInfo
	{
		public readonly string textMarker;
		public readonly string textMarkerEnd;
		public readonly ToggleFormatFlagType toggleFormatFlagType;
		public bool supportsSubItems;
		public bool ignoreInMidText;
		public bool endingIsOptional;

		/// <summary>
		/// With a single marker the same text both opens and closes the tag.
		/// </summary>
		public FormatTagInfo (string textMarker, ToggleFormatFlagType toggleFormatFlagType, bool supportsSubItems = true, 
			bool ignoreInMidText = false, bool endingIsOptional = false)
		{
			this.textMarker = textMarker;
			this.textMarkerEnd = textMarker;
			this.toggleFormatFlagType = toggleFormatFlagType;
			this.supportsSubItems = supportsSubItems;
			this.ignoreInMidText = ignoreInMidText;
			this.endingIsOptional = endingIsOptional;
		}

		/// <summary>
		/// Takes a separate closing marker for tags whose end differs from their start.
		/// </summary>
		public FormatTagInfo (string textMarker, string textMarkerEnd, ToggleFormatFlagType toggleFormatFlagType, bool supportsSubItems = true, 
			bool ignoreInMidText = false, bool endingIsOptional = false)
		{
			this.textMarker = textMarker;
			this.textMarkerEnd = textMarkerEnd;
			this.toggleFormatFlagType = toggleFormatFlagType;
			this.supportsSubItems = supportsSubItems;
			this.ignoreInMidText = ignoreInMidText;
			this.endingIsOptional = endingIsOptional;
		}
	}
}
