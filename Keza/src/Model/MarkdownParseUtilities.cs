using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Keza.View;
using SkiaSharp;
using WelreLio.SkiaCommon;

namespace Keza.Model
{
	/// <summary>
	/// The parser of the engine's markdown dialect: paragraph prefixes, tables, inline markers,
	/// links, images and attribute tags. A line reads
	/// [blockquote "> " x n][justification tag][tabs][block marker + space][content].
	/// </summary>
	public static class MarkdownParseUtilities
	{
		private const string BlockquotePrefix = "> ";
		private const string LeftTag = "<-", CenterTag = "<->", RightTag = "->";
		private static readonly Regex OrderedRx = new Regex(@"^(\d{1,9})\. ");
		private static readonly Regex TaggedLinkRx = new Regex(@"(?<!!)\[((?:!\[[^\]\n]*\]\([^)\n]*\)|[^\[\]\n])*)\]\(([^)\n]*)\)");
		private static readonly Regex ImageRx = new Regex(@"!\[([^\]\n]*)\]\(([^)\n]*)\)");

		/// <summary>
		/// Parses the first line of text. When previousTextInParagraph is not empty, the type and
		/// justification come from the paragraph's first line, and the prefix lengths from text.
		/// </summary>
		public static ParagraphType GetParagraphType(string text, string previousTextInParagraph, out Justification justification, out int blockquoteLevel, out int blockquoteAndJustifyTextLength, Func<ParagraphType, Justification> getDefaultJustification)
		{
			string line = FirstLine(text);
			blockquoteLevel = GetBlockquoteLevel(line, out string rest);
			GetJustification(rest, out string content);
			blockquoteAndJustifyTextLength = line.Length - content.Length;

			if (!string.IsNullOrEmpty(previousTextInParagraph))
			{
				line = FirstLine(previousTextInParagraph);
				GetBlockquoteLevel(line, out rest);
			}
			justification = GetJustification(rest, out rest);
			ParagraphType type = IsCode(line, "") ? ParagraphType.Code : GetTypeAfterPrefix(rest, out _);
			if (justification == Justification.Default)
			{
				justification = getDefaultJustification(type);
			}
			return type;
		}

		public static string GetParagraphTypePrefix(ParagraphType paragraphType)
		{
			switch (paragraphType)
			{
				case ParagraphType.BulletUnordered:
					return "* ";
				case ParagraphType.BulletTodo:
					return "- ";
				case ParagraphType.BulletDone:
					return "+ ";
				case ParagraphType.BulletOrdered:
					return "1. ";
				case ParagraphType.Code:
					return "    ";
				default:
					int level = GetHeadingLevel(paragraphType);
					return level > 0 ? new string('#', level) + " " : "";
			}
		}

		/// <summary>
		/// Blockquote and justification prefix, plus the tabs and marker of a list item, the #s of a
		/// heading, the first pipe of a table row, or the four spaces of indented code.
		/// </summary>
		public static int GetParagraphPrefixLength(string text)
		{
			string line = FirstLine(text);
			if (IsCode(line, ""))
			{
				return IsCodeRegionBorder(line) ? 0 : 4;
			}
			GetBlockquoteLevel(line, out string rest);
			GetJustification(rest, out rest);
			int prefixLength = line.Length - rest.Length;
			if (rest.StartsWith("|", StringComparison.Ordinal))
			{
				return prefixLength + 1;
			}
			GetTypeAfterPrefix(rest, out int markerLength);
			return prefixLength + markerLength;
		}

		/// <summary>
		/// The prefix that Enter repeats on the next line: blockquote, justification, tabs and list
		/// marker (the next number for ordered items, an open box for done items), or "|" in a table.
		/// </summary>
		public static string GetRepeatablePrefix(string line)
		{
			if (IsPartOfTable(line, out _))
			{
				return "|";
			}
			if (IsCode(line, ""))
			{
				return IsCodeRegionBorder(line) ? "" : "    ";
			}
			GetBlockquoteLevel(line, out string rest);
			GetJustification(rest, out rest);
			string prefix = line.Substring(0, line.Length - rest.Length);
			BulletType bulletType = GetBulletType(rest, out int tabCount);
			string tabs = new string('\t', tabCount);
			switch (bulletType)
			{
				case BulletType.Unordered:
					return prefix + tabs + "* ";
				case BulletType.Todo:
				case BulletType.Done:
					return prefix + tabs + "- ";
				case BulletType.Ordered:
					return prefix + tabs + (GetOrderedListNumber(rest) + 1) + ". ";
				default:
					return prefix;
			}
		}

		public static bool IsJustificationPrefix(string prefix)
		{
			GetBlockquoteLevel(prefix, out string rest);
			return GetJustification(rest, out rest) != Justification.Default && rest.Length == 0;
		}

		/// <summary>
		/// Markdown characters at the start of text (after the blockquote and justification) that
		/// hang left of the first row: the #s of a heading and their space.
		/// </summary>
		public static int GetLeadingMarginCharacters(string text)
		{
			ParagraphType type = GetTypeAfterPrefix(text, out int markerLength);
			return GetHeadingLevel(type) > 0 ? markerLength : 0;
		}

		public static int GetTabCount(string text)
		{
			int count = 0;
			while (count < text.Length && text[count] == '\t')
			{
				count++;
			}
			return count;
		}

		/// <summary>
		/// In NormalTextSize units: the first row's left margin, the wrapped rows' left margin and the
		/// right margin.
		/// </summary>
		public static void GetIndents(ParagraphType paragraphType, int tabCount, int blockquoteLevel, bool isTable, out float firstLineIndent, out float otherLineIndent, out float rightIndent)
		{
			if (isTable)
			{
				firstLineIndent = otherLineIndent = rightIndent = 0;
				return;
			}
			float quote = blockquoteLevel * KezaViewConstants.BlockquoteIndentSize;
			float tabs = tabCount * KezaViewConstants.TabSize;
			firstLineIndent = otherLineIndent = rightIndent = quote;
			switch (paragraphType)
			{
				case ParagraphType.BulletUnordered:
				case ParagraphType.BulletTodo:
				case ParagraphType.BulletDone:
					firstLineIndent += KezaViewConstants.BulletFirstLineIndentSize;
					otherLineIndent += KezaViewConstants.BulletOtherLineIndentSize + tabs;
					break;
				case ParagraphType.BulletOrdered:
					firstLineIndent += KezaViewConstants.BulletOrderedFirstLineIndentSize;
					otherLineIndent += KezaViewConstants.BulletOrderedOtherLineIndentSize + tabs;
					break;
				case ParagraphType.Normal:
					otherLineIndent += tabs;
					break;
			}
		}

		/// <summary>
		/// Counts the leading "> " prefixes; rest is the text after them.
		/// </summary>
		public static int GetBlockquoteLevel(string text, out string rest)
		{
			int level = 0;
			while (string.CompareOrdinal(text, level * 2, BlockquotePrefix, 0, 2) == 0)
			{
				level++;
			}
			rest = text.Substring(level * 2);
			return level;
		}

		/// <summary>
		/// A leading justification tag gives its value and is stripped from rest; otherwise Default.
		/// </summary>
		public static Justification GetJustification(string text, out string rest)
		{
			foreach (Justification justification in new[] { Justification.Center, Justification.Left, Justification.Right })
			{
				string tag = GetJustificationTag(justification);
				if (text.StartsWith(tag, StringComparison.Ordinal))
				{
					rest = text.Substring(tag.Length);
					return justification;
				}
			}
			rest = text;
			return Justification.Default;
		}

		public static string GetJustificationTag(Justification justification)
		{
			switch (justification)
			{
				case Justification.Left:
					return LeftTag;
				case Justification.Center:
					return CenterTag;
				case Justification.Right:
					return RightTag;
				default:
					return "";
			}
		}

		public static string GetStyleForJustification(Justification justification)
		{
			switch (justification)
			{
				case Justification.Left:
					return "text-align: left;";
				case Justification.Center:
					return "text-align: center;";
				case Justification.Right:
					return "text-align: right;";
				default:
					return "";
			}
		}

		public static int GetHeadingLevel(string lineText)
		{
			return GetHeadingLevel(GetParagraphType(lineText, "", out _, out _, out _, type => Justification.Default));
		}

		public static int GetHeadingLevel(ParagraphType paragraphType)
		{
			return paragraphType >= ParagraphType.Heading1 && paragraphType <= ParagraphType.Heading6 ? paragraphType - ParagraphType.Heading1 + 1 : 0;
		}

		public static bool IsBullet(ParagraphType paragraphType)
		{
			return paragraphType >= ParagraphType.BulletUnordered && paragraphType <= ParagraphType.BulletOrdered;
		}

		/// <summary>
		/// text follows the blockquote and justification prefix. Leading tabs are counted, then
		/// "* ", "- ", "+ " or "N. " gives the type.
		/// </summary>
		public static BulletType GetBulletType(string text, out int tabCount)
		{
			tabCount = GetTabCount(text);
			string marker = text.Substring(tabCount);
			if (marker.Length >= 2 && marker[1] == ' ')
			{
				switch (marker[0])
				{
					case '*':
						return BulletType.Unordered;
					case '-':
						return BulletType.Todo;
					case '+':
						return BulletType.Done;
				}
			}
			return OrderedRx.IsMatch(marker) ? BulletType.Ordered : BulletType.None;
		}

		public static bool IsOrderedList(string text)
		{
			return IsOrderedList(text, out _);
		}

		/// <summary>
		/// Works on the raw line: the blockquote is skipped and tabs are counted after it.
		/// </summary>
		public static bool IsOrderedList(string text, out int tabCount)
		{
			GetBlockquoteLevel(text, out string rest);
			return GetBulletType(rest, out tabCount) == BulletType.Ordered;
		}

		public static int GetOrderedListNumber(string text)
		{
			Match match = OrderedRx.Match(text.Substring(GetTabCount(text)));
			return match.Success ? int.Parse(match.Groups[1].Value) : 0;
		}

		/// <summary>
		/// A fence line, or indented code (four spaces) that starts a paragraph or continues code.
		/// </summary>
		public static bool IsCode(string text, string previousTextInParagraph)
		{
			return IsCodeRegionBorder(text) || (text.StartsWith("    ", StringComparison.Ordinal) && (previousTextInParagraph.Length == 0 || IsCode(previousTextInParagraph, "")));
		}

		public static bool IsCodeRegionBorder(string line)
		{
			return line.StartsWith("```", StringComparison.Ordinal);
		}

		/// <summary>
		/// Three or more "-" and nothing else, after an optional blockquote.
		/// </summary>
		public static bool IsHorizonalRule(string text)
		{
			GetBlockquoteLevel(text, out string rest);
			return rest.Length >= 3 && rest.Trim('-').Length == 0;
		}

		/// <summary>
		/// A line that never joins its neighbours into one paragraph. Unless
		/// KezaPreferences.JoinAdjacentLinesIntoParagraph is set, every line stands alone.
		/// </summary>
		public static bool IsStandaloneLine(string text)
		{
			if (!KezaPreferences.JoinAdjacentLinesIntoParagraph || text.Length == 0 || IsCodeRegionBorder(text) || IsPartOfTable(text, out _))
			{
				return true;
			}
			if (text.StartsWith("    ", StringComparison.Ordinal))
			{
				return false;
			}
			ParagraphType type = GetParagraphType(text, "", out Justification justification, out _, out _, t => Justification.Default);
			return type != ParagraphType.Normal || justification != Justification.Default;
		}

		/// <summary>
		/// A table row starts with "|", after an optional justification tag. tableColumns counts the
		/// split, including the outer columns.
		/// </summary>
		public static bool IsPartOfTable(string line, out int tableColumns)
		{
			GetJustification(line, out string rest);
			tableColumns = rest.StartsWith("|", StringComparison.Ordinal) ? GetColumnsFromTableLine(line, out _).Length : 0;
			return tableColumns > 0;
		}

		/// <summary>
		/// The row split at every "|"; the first and last entries are outside the table's pipes.
		/// tableWhitespace is the count of leading whitespace characters.
		/// </summary>
		public static string[] GetColumnsFromTableLine(string line, out int tableWhitespace)
		{
			tableWhitespace = line.Length - line.TrimStart().Length;
			return line.Split('|');
		}

		/// <summary>
		/// The offset just after each "|", so entry i is the start of inner column i + 1.
		/// </summary>
		public static int[] GetColumnIndexesFromTableLine(string line)
		{
			var indexes = new List<int>();
			for (int i = line.IndexOf('|'); i >= 0; i = line.IndexOf('|', i + 1))
			{
				indexes.Add(i + 1);
			}
			return indexes.ToArray();
		}

		/// <summary>
		/// Links [name](address): Groups[1] is the name, Groups[2] the address.
		/// </summary>
		public static void FindTaggedLinks(string text, Action<Match> found)
		{
			foreach (Match match in TaggedLinkRx.Matches(text))
			{
				found(match);
			}
		}

		/// <summary>
		/// Images ![alt](address), as (index, whole image text).
		/// </summary>
		public static void FindImages(string markdown, Action<int, string> found)
		{
			foreach (Match match in ImageRx.Matches(markdown))
			{
				found(match.Index, match.Value);
			}
		}

		/// <summary>
		/// Images ![alt](address), as (index of the address, address).
		/// </summary>
		public static void FindImageAddresses(string markdown, Action<int, string> found)
		{
			foreach (Match match in ImageRx.Matches(markdown))
			{
				found(match.Groups[2].Index, match.Groups[2].Value);
			}
		}

		public static bool ContainsImage(string text)
		{
			return ImageRx.IsMatch(text);
		}

		/// <summary>
		/// True when text, apart from surrounding whitespace, is a single image.
		/// </summary>
		public static bool IsMarkdownImage(string text)
		{
			string trimmed = text.Trim();
			Match match = ImageRx.Match(trimmed);
			return match.Success && match.Length == trimmed.Length;
		}

		/// <summary>
		/// The first whole attributes tag :(...): in text, or null.
		/// </summary>
		public static string GetAttributesString(string text, out int startIndex, out int length)
		{
			Match match = AttributesRx.Match(text);
			startIndex = match.Success ? match.Index : -1;
			length = match.Length;
			return match.Success ? match.Value : null;
		}

		public static AttributesTag GetAttributesTag(string text, out int index, out int length)
		{
			string attributes = GetAttributesString(text, out index, out length);
			return attributes == null ? null : AttributesTag.Parse(attributes);
		}

		public static StyleInfo GetStyleInfo(string resourceText)
		{
			var styleInfo = new StyleInfo();
			ApplyResourceTextToStyleInfo(styleInfo, resourceText);
			return styleInfo;
		}

		/// <summary>
		/// Reads color, background-color, font-family and font-size from the style attribute of the
		/// attributes tag in resourceText. A colour that does not parse is left as it was.
		/// </summary>
		public static void ApplyResourceTextToStyleInfo(StyleInfo styleInfo, string resourceText)
		{
			AttributesTag tag = GetAttributesTag(resourceText ?? "", out _, out _);
			if (tag == null)
			{
				return;
			}
			if (SKColor.TryParse(tag.GetPropertyValue("style", "color") ?? "", out SKColor color))
			{
				styleInfo.color = color;
			}
			if (SKColor.TryParse(tag.GetPropertyValue("style", "background-color") ?? "", out SKColor backgroundColor))
			{
				styleInfo.backgroundColor = backgroundColor;
			}
			styleInfo.fontFamily = tag.GetPropertyValue("style", "font-family") ?? styleInfo.fontFamily;
			styleInfo.fontSize = tag.GetPropertyValue("style", "font-size") ?? styleInfo.fontSize;
		}

		private static string FirstLine(string text)
		{
			int newline = text.IndexOf('\n');
			return newline < 0 ? text : text.Substring(0, newline);
		}

		/// <summary>
		/// The type of text that follows the blockquote and justification prefix; markerLength is the
		/// length of its tabs and marker (list items) or its #s and space (headings).
		/// </summary>
		private static ParagraphType GetTypeAfterPrefix(string rest, out int markerLength)
		{
			markerLength = 0;
			int hashes = 0;
			while (hashes < rest.Length && rest[hashes] == '#')
			{
				hashes++;
			}
			if (hashes >= 1 && hashes <= 6 && (hashes == rest.Length || rest[hashes] == ' '))
			{
				markerLength = Math.Min(hashes + 1, rest.Length);
				return ParagraphType.Heading1 + (hashes - 1);
			}
			if (IsHorizonalRule(rest))
			{
				return ParagraphType.HR;
			}
			BulletType bulletType = GetBulletType(rest, out int tabCount);
			switch (bulletType)
			{
				case BulletType.Unordered:
				case BulletType.Todo:
				case BulletType.Done:
					markerLength = tabCount + 2;
					return bulletType == BulletType.Unordered ? ParagraphType.BulletUnordered : bulletType == BulletType.Todo ? ParagraphType.BulletTodo : ParagraphType.BulletDone;
				case BulletType.Ordered:
					markerLength = tabCount + OrderedRx.Match(rest.Substring(tabCount)).Length;
					return ParagraphType.BulletOrdered;
				default:
					return ParagraphType.Normal;
			}
		}

		/// <summary>
		/// One character that never occurs in text and is no marker, so markers can be blanked out without moving offsets.
		/// </summary>
		public static readonly string FillerCharacter = "\uE000";
		public static readonly string SpanStartTag = ":{";
		public static readonly string SpanEndTag = "}:";
		/// <summary>
		/// A whole attributes tag, such as :(style="color:#ff0000"):, as written by AttributesTag.ToString.
		/// </summary>
		public static readonly Regex AttributesRx = new Regex(":\\((?:\\s*\\w+=\"[^\"]*\")+\\s*\\):");
		public static readonly FormatTagInfo subFormatTagInfo = new FormatTagInfo("~", ToggleFormatFlagType.Subscript, false, false, true),
			superFormatTagInfo = new FormatTagInfo("^", ToggleFormatFlagType.Superscript, false, false, true),
			strikeFormatTagInfo = new FormatTagInfo("-", ToggleFormatFlagType.Strike, true, true),
			underlineFormatTagInfo = new FormatTagInfo("_", ToggleFormatFlagType.Underline, true, true),
			spanFormatTagInfo = new FormatTagInfo(SpanStartTag, SpanEndTag, ToggleFormatFlagType.Span, true);

		/// <summary>
		/// Longer markers come before shorter ones. Every type has a marker of the same length in each set, so converting
		/// between the sets never moves an offset.
		/// </summary>
		public static readonly FormatTagInfo[] traditionalMarkdownFormatTagInfos = new FormatTagInfo[]
		{
			new FormatTagInfo("**", ToggleFormatFlagType.Bold),
			new FormatTagInfo("*", ToggleFormatFlagType.Italic),
			new FormatTagInfo("`", ToggleFormatFlagType.Code, false),
			strikeFormatTagInfo, underlineFormatTagInfo, subFormatTagInfo, superFormatTagInfo,
		};
		public static readonly FormatTagInfo[] shortenedMarkdownFormatTagInfos = traditionalMarkdownFormatTagInfos;

		/// <summary>
		/// Private-use characters that never occur in user text. Document converts to these so that one marker type
		/// cannot be taken for another (a bold "**" for two italic "*"), and they pair without the flanking rules.
		/// </summary>
		public static readonly FormatTagInfo[] nonInterferingMarkdownFormatTagInfos = new FormatTagInfo[]
		{
			new FormatTagInfo("\uE002\uE002", ToggleFormatFlagType.Bold),
			new FormatTagInfo("\uE001", ToggleFormatFlagType.Italic),
			new FormatTagInfo("\uE005", ToggleFormatFlagType.Code, false),
			new FormatTagInfo("\uE004", ToggleFormatFlagType.Strike),
			new FormatTagInfo("\uE003", ToggleFormatFlagType.Underline),
			new FormatTagInfo("\uE006", ToggleFormatFlagType.Subscript, false, false, true),
			new FormatTagInfo("\uE007", ToggleFormatFlagType.Superscript, false, false, true),
		};

		private class InlinePair
		{
			public FormatTagInfo info;
			public int start, end;
			public bool hasEnd;
		}

		/// <summary>
		/// Flags for one paragraph, whose lines before this one are in previousTextInParagraph. text[i] is at
		/// previousTextInParagraph.Length + 1 + i.
		/// </summary>
		public static List<ToggleFormatFlag> FindToggleFormatFlags(string text, string previousTextInParagraph, string nextTextInParagraph, ParagraphType paragraphType, int blockquoteLevel, int blockquoteAndJustifyTextLength, FormatTagInfo[] tagInfos)
		{
			int prevLength = previousTextInParagraph.Length;
			return (MakeFlags(previousTextInParagraph + text + nextTextInParagraph, paragraphType, blockquoteAndJustifyTextLength, tagInfos, position => position < prevLength ? position : position + 1));
		}

		public static List<ToggleFormatFlag> FindToggleFormatFlags(string text, ParagraphType paragraphType, int blockquoteLevel, int blockquoteAndJustifyTextLength, FormatTagInfo[] tagInfos)
		{
			return (MakeFlags(text, paragraphType, blockquoteAndJustifyTextLength, tagInfos, position => position));
		}

		/// <summary>
		/// Each recognised marker of one set becomes the marker of the same type in the other; the length never changes.
		/// </summary>
		public static string ReplaceAllFormatFlags(string text, string previousTextInParagraph, string nextTextInParagraph, ParagraphType paragraphType, int blockquoteLevel, int blockquoteAndJustifyTextLength, FormatTagInfo[] from, FormatTagInfo[] to)
		{
			if (IsNonInterfering(from[0].textMarker))
			{
				// these characters are markers wherever they are, paired or not
				foreach (FormatTagInfo info in from)
				{
					FormatTagInfo toInfo = to.FirstOrDefault(i => i.toggleFormatFlagType == info.toggleFormatFlagType);
					for (int k = 0; toInfo != null && k < info.textMarker.Length; k++)
					{
						text = text.Replace(info.textMarker[k], toInfo.textMarker[k]);
					}
				}
				return (text);
			}

			StringBuilder sb = new StringBuilder(previousTextInParagraph + text + nextTextInParagraph);
			var pairs = new List<InlinePair>();
			ParseInline(sb.ToString(), paragraphType, blockquoteAndJustifyTextLength, from, null, pairs, null);
			foreach (InlinePair pair in pairs)
			{
				FormatTagInfo toInfo = to.FirstOrDefault(i => i.toggleFormatFlagType == pair.info.toggleFormatFlagType);
				for (int k = 0; toInfo != null && k < pair.info.textMarker.Length; k++)
				{
					sb[pair.start + k] = toInfo.textMarker[k];
				}
				for (int k = 0; toInfo != null && pair.hasEnd && k < pair.info.textMarkerEnd.Length; k++)
				{
					sb[pair.end + k] = toInfo.textMarkerEnd[k];
				}
			}
			return (sb.ToString(previousTextInParagraph.Length, text.Length));
		}

		/// <summary>
		/// (start, length) of the markers of flagType that can go, in ascending order: both markers of an empty run, and a
		/// closing marker directly followed by an opening one, which joins the two runs.
		/// </summary>
		public static List<Tuple<int, int>> FindRedundantTags(ToggleFormatFlagType flagType, string text, ParagraphType paragraphType, int blockquoteLevel, int blockquoteAndJustifyTextLength, FormatTagInfo[] tagInfos)
		{
			var pairs = new List<InlinePair>();
			ParseInline(text, paragraphType, blockquoteAndJustifyTextLength, tagInfos, null, pairs, null);
			pairs = pairs.Where(p => p.info.toggleFormatFlagType == flagType && p.hasEnd).OrderBy(p => p.start).ToList();
			var ranges = new SortedDictionary<int, int>();
			for (int k = 0; k < pairs.Count; k++)
			{
				InlinePair pair = pairs[k];
				int closeLength = pair.info.textMarkerEnd.Length;
				if (pair.start + pair.info.textMarker.Length == pair.end)
				{
					ranges[pair.start] = pair.info.textMarker.Length;
					ranges[pair.end] = closeLength;
				}
				else if (k + 1 < pairs.Count && pair.end + closeLength == pairs[k + 1].start)
				{
					ranges[pair.end] = closeLength;
					ranges[pairs[k + 1].start] = pairs[k + 1].info.textMarker.Length;
				}
			}
			return (ranges.Select(r => Tuple.Create(r.Key, r.Value)).ToList());
		}

		/// <summary>
		/// The first pair at or after startAt, without reading inside attributes tags, images or link addresses. selStart is
		/// the opening marker; selEnd is the closing marker, or the implicit end when hasEnd is false.
		/// </summary>
		public static bool FindMatchedSet(string text, string marker, string markerEnd, int startAt, bool ignoreInMidText, bool endingIsOptional, out int selStart, out int selEnd, out bool hasEnd)
		{
			bool[] used = new bool[text.Length];
			MarkProtectedText(text, 0, used, null, null, null);
			return (FindPair(text, Math.Max(startAt, 0), text.Length, marker, markerEnd, ignoreInMidText, endingIsOptional, used, out selStart, out selEnd, out hasEnd));
		}

		/// <summary>
		/// Runs the cursor must not stop inside: hidden runs of two or more characters (markers, span and attributes tags,
		/// link addresses, heading and blockquote prefixes) and whole images. The same runs serve for deleting.
		/// </summary>
		public static void FindAllIndivisibleText(string text, bool isDeleting, Action<int, int> found)
		{
			ParagraphType paragraphType = GetParagraphType(text, "", out _, out _, out int blockquoteAndJustifyTextLength, type => Justification.Default);
			var runs = new List<Tuple<ToggleFormatFlagType, int, int>>();
			ParseInline(text, paragraphType, blockquoteAndJustifyTextLength, traditionalMarkdownFormatTagInfos, runs, null, null);
			foreach (var run in runs.Where(r => (r.Item1 == ToggleFormatFlagType.System || r.Item1 == ToggleFormatFlagType.Image) && r.Item3 - r.Item2 > 1).OrderBy(r => r.Item2))
			{
				found(run.Item2, run.Item3 - run.Item2);
			}
		}

		public static bool ContainsAt(string text, string value, int index)
		{
			return (index >= 0 && index + value.Length <= text.Length && String.CompareOrdinal(text, index, value, 0, value.Length) == 0);
		}

		private static bool IsNonInterfering(string marker)
		{
			return (marker.Length > 0 && marker[0] >= '\uE001' && marker[0] <= '\uF8FF');
		}

		private static List<ToggleFormatFlag> MakeFlags(string text, ParagraphType paragraphType, int blockquoteAndJustifyTextLength, FormatTagInfo[] tagInfos, Func<int, int> toPosition)
		{
			var runs = new List<Tuple<ToggleFormatFlagType, int, int>>();
			var data = new List<Tuple<int, int, string, string>>();
			ParseInline(text, paragraphType, blockquoteAndJustifyTextLength, tagInfos, runs, null, data);
			// Flags are made in sorted order, closing before opening at one position, so the creation order that breaks ties
			// in CompareTo never puts a run's start before the end of the run that it follows.
			var ends = runs.Where(r => r.Item3 > r.Item2)
				.SelectMany(r => new[] { Tuple.Create(r.Item1, r.Item2, true), Tuple.Create(r.Item1, r.Item3, false) })
				.OrderBy(e => e.Item2).ThenBy(e => (int)e.Item1).ThenBy(e => e.Item3);
			var flags = new List<ToggleFormatFlag>();
			foreach (var end in ends)
			{
				// a flag inside a link, image or attributes tag carries the innermost one's texts
				var inside = data.Where(d => d.Item1 <= end.Item2 && end.Item2 < d.Item2).OrderBy(d => d.Item2 - d.Item1).FirstOrDefault();
				flags.Add(new ToggleFormatFlag(end.Item1, toPosition(end.Item2), end.Item3, inside?.Item3, inside?.Item4));
			}
			return (flags);
		}

		/// <summary>
		/// Reads one paragraph into runs (type, start, end), marker pairs, and data ranges (start, end, linkText, resourceText).
		/// Any of the three lists may be null. With no tagInfos (a plain text document) only tabs, emoji and extended characters are read.
		/// </summary>
		private static void ParseInline(string text, ParagraphType paragraphType, int blockquoteAndJustifyTextLength, FormatTagInfo[] tagInfos,
			List<Tuple<ToggleFormatFlagType, int, int>> runs, List<InlinePair> pairs, List<Tuple<int, int, string, string>> data)
		{
			runs = runs ?? new List<Tuple<ToggleFormatFlagType, int, int>>();
			Action<ToggleFormatFlagType, int, int> addRun = (type, start, end) => runs.Add(Tuple.Create(type, start, end));
			for (int i = 0, n; i < text.Length; i += Math.Max(n, 1))
			{
				for (n = 0; i + n < text.Length && text[i + n] == '\t'; n++) { }
				if (n > 0)
				{
					addRun(ToggleFormatFlagType.Tabs, i, i + n);
				}
			}
			bool[] isEmoji = new bool[text.Length];
			SkiaTextHelper.Instance.FindAllEmoji(text, (index, length) =>
			{
				addRun(ToggleFormatFlagType.Emoji, index, index + length);
				for (int k = index; k < index + length; k++) { isEmoji[k] = true; }
			});
			for (int i = 0, n; i < text.Length; i += Math.Max(n, 1))
			{
				for (n = 0; i + n < text.Length && text[i + n] > '\u024F' && !isEmoji[i + n]; n++) { }
				if (n > 0)
				{
					addRun(ToggleFormatFlagType.ExtendedCharacters, i, i + n);
				}
			}

			if (tagInfos == null)
			{
				return;
			}
			if (paragraphType == ParagraphType.Code)
			{
				addRun(IsCodeRegionBorder(text) ? ToggleFormatFlagType.System : ToggleFormatFlagType.Code, 0, text.Length);
				return;
			}

			// the paragraph prefix: blockquote and justification, heading marker, tabs, list marker
			int p = Math.Min(blockquoteAndJustifyTextLength, text.Length);
			addRun(ToggleFormatFlagType.System, 0, p);
			if (paragraphType == ParagraphType.HR)
			{
				addRun(ToggleFormatFlagType.HorizonalRule, p, text.Length);
				return;
			}
			if (GetHeadingLevel(paragraphType) > 0)
			{
				int hashStart = p, hashEnd = p;
				while (hashEnd < text.Length && text[hashEnd] == '#') { hashEnd++; }
				addRun(ToggleFormatFlagType.Heading, p, hashEnd);
				p = (hashEnd < text.Length && text[hashEnd] == ' ') ? hashEnd + 1 : hashEnd;
				addRun(ToggleFormatFlagType.System, hashStart, p);
			}
			while (p < text.Length && text[p] == '\t') { p++; }
			if ((paragraphType == ParagraphType.BulletUnordered || paragraphType == ParagraphType.BulletTodo || paragraphType == ParagraphType.BulletDone) && p < text.Length)
			{
				addRun(ToggleFormatFlagType.Symbols, p, p + 1);
				p = Math.Min(p + 2, text.Length);
			}
			else if (paragraphType == ParagraphType.BulletOrdered)
			{
				while (p < text.Length && Char.IsDigit(text[p])) { p++; }
				p = Math.Min(p + 2, text.Length);
			}

			bool[] used = new bool[text.Length];
			Mark(used, 0, p);
			// no pair reaches across the edges of a link's name, nor across the cells of a table row
			var segments = new List<int> { p, text.Length };
			MarkProtectedText(text, p, used, runs, data, segments);
			if (p < text.Length && text[p] == '|')
			{
				for (int k = p; k < text.Length; k++)
				{
					if (text[k] == '|' && !used[k])
					{
						used[k] = true;
						segments.Add(k);
					}
				}
			}
			segments.Sort();

			for (int startAt = p; FindPair(text, startAt, text.Length, SpanStartTag, SpanEndTag, false, false, used, out int selStart, out int selEnd, out _); startAt = selStart + SpanStartTag.Length)
			{
				int contentStart = selStart + SpanStartTag.Length;
				addRun(ToggleFormatFlagType.System, selStart, contentStart);
				addRun(ToggleFormatFlagType.SpanStartTag, selStart, contentStart);
				addRun(ToggleFormatFlagType.Span, contentStart, selEnd);
				addRun(ToggleFormatFlagType.System, selEnd, selEnd + SpanEndTag.Length);
				addRun(ToggleFormatFlagType.SpanEndTag, selEnd, selEnd + SpanEndTag.Length);
				Mark(used, selStart, contentStart);
				Mark(used, selEnd, selEnd + SpanEndTag.Length);
			}

			// code, subscript and superscript hold no other markers, so they are read first
			foreach (FormatTagInfo info in tagInfos.OrderBy(i => i.supportsSubItems ? 1 : 0))
			{
				for (int s = 0; s < segments.Count - 1; s++)
				{
					int segmentEnd = segments[s + 1];
					for (int startAt = segments[s]; FindPair(text, startAt, segmentEnd, info.textMarker, info.textMarkerEnd, info.ignoreInMidText, info.endingIsOptional, used, out int selStart, out int selEnd, out bool hasEnd);)
					{
						int contentStart = selStart + info.textMarker.Length;
						int closeEnd = hasEnd ? selEnd + info.textMarkerEnd.Length : selEnd;
						addRun(ToggleFormatFlagType.System, selStart, contentStart);
						addRun(info.toggleFormatFlagType, contentStart, selEnd);
						addRun(ToggleFormatFlagType.System, selEnd, closeEnd);
						pairs?.Add(new InlinePair { info = info, start = selStart, end = selEnd, hasEnd = hasEnd });
						Mark(used, selStart, info.supportsSubItems ? contentStart : closeEnd);
						Mark(used, selEnd, closeEnd);
						startAt = closeEnd;
					}
				}
			}
		}

		/// <summary>
		/// Marks the text that holds no markers: attributes tags, images, and the "](address)" of links, adding their runs.
		/// </summary>
		private static void MarkProtectedText(string text, int startAt, bool[] used, List<Tuple<ToggleFormatFlagType, int, int>> runs, List<Tuple<int, int, string, string>> data, List<int> segments)
		{
			foreach (Match match in AttributesRx.Matches(text))
			{
				if (match.Index >= startAt && !used[match.Index])
				{
					runs?.Add(Tuple.Create(ToggleFormatFlagType.System, match.Index, match.Index + match.Length));
					runs?.Add(Tuple.Create(ToggleFormatFlagType.Attributes, match.Index, match.Index + match.Length));
					data?.Add(Tuple.Create(match.Index, match.Index + match.Length, (string)null, match.Value));
					Mark(used, match.Index, match.Index + match.Length);
				}
			}
			FindImages(text, (index, image) =>
			{
				if (index >= startAt && !used[index])
				{
					int addressStart = image.IndexOf("](", StringComparison.Ordinal) + 2;
					runs?.Add(Tuple.Create(ToggleFormatFlagType.Image, index, index + image.Length));
					data?.Add(Tuple.Create(index, index + image.Length, image.Substring(2, addressStart - 4), image.Substring(addressStart, image.Length - addressStart - 1)));
					Mark(used, index, index + image.Length);
				}
			});
			FindTaggedLinks(text, match =>
			{
				if (match.Index >= startAt && !used[match.Index])
				{
					Group name = match.Groups[1], address = match.Groups[2];
					int nameEnd = name.Index + name.Length, end = match.Index + match.Length;
					runs?.Add(Tuple.Create(ToggleFormatFlagType.System, match.Index, name.Index));
					runs?.Add(Tuple.Create(ToggleFormatFlagType.LinkText, name.Index, nameEnd));
					runs?.Add(Tuple.Create(ToggleFormatFlagType.System, nameEnd, end));
					runs?.Add(Tuple.Create(address.Value.Contains("brain:") ? ToggleFormatFlagType.BrainLink : ToggleFormatFlagType.Link, nameEnd + 1, end));
					data?.Add(Tuple.Create(match.Index, end, name.Value, address.Value));
					Mark(used, match.Index, name.Index);
					Mark(used, nameEnd, end);
					segments?.AddRange(new[] { name.Index, nameEnd });
				}
			});
		}

		private static void Mark(bool[] used, int start, int end)
		{
			for (int k = start; k < end; k++) { used[k] = true; }
		}

		private static bool IsFreeAt(string text, string value, int index, int end, bool[] used)
		{
			if (index + value.Length > end || !ContainsAt(text, value, index))
			{
				return (false);
			}
			for (int k = index; used != null && k < index + value.Length; k++)
			{
				if (used[k]) { return (false); }
			}
			return (true);
		}

		/// <summary>
		/// The nearest character in the direction step, passing over filler; '\0' past either end.
		/// </summary>
		private static char Neighbour(string text, int index, int step)
		{
			while (index >= 0 && index < text.Length && text[index] == FillerCharacter[0]) { index += step; }
			return ((index >= 0 && index < text.Length) ? text[index] : '\0');
		}

		/// <summary>
		/// A symmetric marker opens before a non-whitespace character and closes after one; with ignoreInMidText it does
		/// neither inside a word. A single-character marker needs content. An optional ending closes at the first end
		/// marker before whitespace, or else at the first whitespace or punctuation. Different start and end markers nest.
		/// Non-interfering markers pair as they come.
		/// </summary>
		private static bool FindPair(string text, int startAt, int end, string marker, string markerEnd, bool ignoreInMidText, bool endingIsOptional, bool[] used, out int selStart, out int selEnd, out bool hasEnd)
		{
			bool isSymmetric = marker == markerEnd;
			bool checkFlanking = isSymmetric && !IsNonInterfering(marker);
			for (int i = startAt; i < end; i++)
			{
				if (!IsFreeAt(text, marker, i, end, used))
				{
					continue;
				}
				int contentStart = i + marker.Length;
				char next = Neighbour(text, contentStart, 1);
				if (checkFlanking && (next == '\0' || Char.IsWhiteSpace(next) || (ignoreInMidText && Char.IsLetterOrDigit(Neighbour(text, i - 1, -1)))))
				{
					continue;
				}
				int depth = 0;
				int firstContent = (checkFlanking && marker.Length == 1) ? contentStart + 1 : contentStart;
				for (int j = contentStart; j < end; j++)
				{
					if (endingIsOptional && Char.IsWhiteSpace(text[j]))
					{
						break;
					}
					if (!isSymmetric && IsFreeAt(text, marker, j, end, used))
					{
						depth++;
						j += marker.Length - 1;
						continue;
					}
					if (j < firstContent || !IsFreeAt(text, markerEnd, j, end, used))
					{
						continue;
					}
					if (!isSymmetric && depth-- > 0)
					{
						j += markerEnd.Length - 1;
						continue;
					}
					if (checkFlanking && !endingIsOptional)
					{
						char before = Neighbour(text, j - 1, -1);
						if (Char.IsWhiteSpace(before) || (ignoreInMidText && Char.IsLetterOrDigit(Neighbour(text, j + markerEnd.Length, 1))))
						{
							continue;
						}
					}
					selStart = i;
					selEnd = j;
					hasEnd = true;
					return (true);
				}
				if (endingIsOptional)
				{
					int j = contentStart;
					while (j < end && !Char.IsWhiteSpace(text[j]) && !WordBreaker.Instance.IsPunctuation(text[j]) && (used == null || !used[j])) { j++; }
					if (j > contentStart)
					{
						selStart = i;
						selEnd = j;
						hasEnd = false;
						return (true);
					}
				}
			}
			selStart = selEnd = -1;
			hasEnd = false;
			return (false);
		}
	}
}
