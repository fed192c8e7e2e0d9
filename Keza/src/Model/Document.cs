using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Sys.Logging;
using Keza.Core;
using Keza.View;
using Markdig;
using WelreLio.SkiaCommon;

namespace Keza.Model
{
	public class Document
	{
		private static readonly ILogger logger = LogManager.GetLogger("Keza.Model.Document");

		public DocumentType DocumentType;
		#region Private Variables
		private List<string> lines = new List<string>();
		private List<string> placeholderLines = new List<string>();
		private UndoManager undoManager;
		private List<RegionBorder> regionBorders = new List<RegionBorder>();
		private static int untitledDocNum = 0;
		private const string quote = "\"";
		/// <summary>
		/// This matches an inline span style of font family, size, colour or background colour.
		/// Only font-family values are used, by GetInlineFontFamilies.
		/// </summary>
		private Regex fontRegex = new Regex(@"<span\W+style=""((font\-family\:\W*([^""]+))|(font\-size\:\W*([^""]+))|(color\:\W*([^""]+))||(background\-color\:\W*([^""]+)))+""\>");

		#endregion Private Variables

		#region Public Events

		public EventHandler OnDocumentChanged;
		public EventHandler OnNewUndoActionAvailable;
		public EventHandler OnPlaceholderUpdateNeeded;
		public EventHandler<TextModifiedEventArgs> OnUpdateCacheLineModified;
		public EventHandler<TextModifiedEventArgs> OnUpdateCacheLinesInserted;
		public EventHandler<TextModifiedEventArgs> OnUpdateCacheLinesRemoved;
		public EventHandler<TextModifiedEventArgs> OnUpdateCacheLineRefresh;
		public EventHandler<TextChangesSummaryEventArgs> OnTextChanged;
		public EventHandler<TextChangesSummaryEventArgs> OnUpdateTextPositions;

		#endregion Public Events

		#region Construction

		public Document(DocumentType documentType, bool isSingleLine = false)
		{
			Id = Guid.NewGuid().ToString();
			this.DocumentType = documentType;
			IsSingleLine = isSingleLine;

			undoManager = new UndoManager(this);
			Clear();
			PlaceholderText = "";
			OnDocumentChanged += Document_OnDocumentChanged;
			OnUpdateCacheLineModified += Document_OnLineModified;
			OnUpdateCacheLinesRemoved += Document_OnLinesRemoved;
			OnUpdateCacheLinesInserted += Document_OnLinesInserted;
		}

		public bool IsText { get { return DocumentType == DocumentType.Text; } }
		public bool IsMarkdown { get { return (DocumentType == DocumentType.Markdown || DocumentType == DocumentType.CompactMarkdown); } }
		public bool IsSingleLine { get; private set; }
		public bool IsReadOnly { get; set; }

		public void Clear()
		{
			// Position listeners hear about the deletion of the whole old range before the lines
			// are cleared.
			OnUpdateTextPositions?.Invoke(this, TextChangesSummaryEventArgs.Deleted(StartOfDocumentPosition, EndOfDocumentPosition));

			lines.Clear();
			lines.Add("");

			WordCount = 0;
			CharacterCount = 0;
			undoManager.Clear();
			regionBorders.Clear();

			IsDirty = false;
		}

		public string PlaceholderText
		{
			get { return string.Join("\n", placeholderLines); }
			set
			{
				// Single-line placeholders keep only their first line.
				placeholderLines = value.Split('\n').ToList();
				if (IsSingleLine && placeholderLines.Count > 1)
				{
					placeholderLines.RemoveRange(1, placeholderLines.Count - 1);
				}
				StripLineFeeds(placeholderLines);
				if (IsEmpty)
				{
					OnPlaceholderUpdateNeeded?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// An empty document is exactly one line of length zero. That is the only case in which the
		/// placeholder is used.
		/// </summary>
		public bool IsEmpty { get { return (LineCount == 1 && lines[0].Length == 0); } }
		public string DocumentPath { get; private set; }

		public int LineCount { get { return lines.Count; } }

		public int LineCountWithPlaceholder
		{
			get
			{
				if (IsEmpty)
				{
					return placeholderLines.Count;
				}
				else
				{
					return lines.Count;
				}
			}
		}

		public int WordCount { get; private set; }
		public int CharacterCount { get; private set; }

		public string PathToParentFolder
		{
			get
			{
				if (DocumentPath == null)
				{
					return "";
				}
				return Directory.GetParent(DocumentPath).FullName;
			}
		}

		private void Document_OnLinesInserted(object sender, TextModifiedEventArgs e)
		{
			ShiftRegionBorders(e.lineModified, e.count);
		}

		private void Document_OnLinesRemoved(object sender, TextModifiedEventArgs e)
		{
			// Borders of removed lines are dropped before the shift. Otherwise they would move
			// onto surviving lines.
			for (int i = e.lineModified; i < e.lineModified + e.count; i++)
			{
				regionBordersNeedStatusSet |= RemoveRegionBorderForLine(i);
			}
			ShiftRegionBorders(e.lineModified, -e.count);
			UpdateRegionBordersIfNeeded();
		}

		private void UpdateRegionBordersIfNeeded()
		{
			if (regionBordersNeedSorting)
			{
				SortRegionBorders();
			}
			if (regionBordersNeedStatusSet)
			{
				SetStatusForRegionBorders();
			}
		}

		bool regionBordersNeedSorting = false;
		bool regionBordersNeedStatusSet = false;

		private void Document_OnLineModified(object sender, TextModifiedEventArgs e)
		{
			bool updateNumberedList = false;
			int lineToUpdateInNumberedList = -1;

			int lineNum = e.lineModified;
			// modify region borders, if needed
			bool wasOrderedList = IsOrderedList(lineNum);
			int startLineNum;
			List<string> paragraphLines = GetParagraphLinesFromLogicalLine(lineNum, out startLineNum, false);
			for (int i = startLineNum; i < startLineNum + paragraphLines.Count; i++)
			{
				regionBordersNeedStatusSet |= RemoveRegionBorderForLine(i);
			}

			lineNum = startLineNum;

			bool isOrderedList = false;
			// A whole paragraph carries one border, always on its first line, and it is found
			// again from that first line after the edit.
			RegionBorder newRegionBorder = GetRegionBorderFromLine(paragraphLines[0], lineNum);
			if (newRegionBorder != null)
			{
				regionBorders.Add(newRegionBorder);
				regionBordersNeedSorting = true;
				regionBordersNeedStatusSet = true;

				isOrderedList = (newRegionBorder.RegionType == RegionType.OrderedList);

				// Renumbering starts only for user edits, so the automatic edits made by
				// UpdateOrderedList do not start it again.
				if ((e.actionSource == ActionSource.User) && isOrderedList)
				{
					updateNumberedList = true;
					lineToUpdateInNumberedList = lineNum;
				}
			}

			// A line that stopped being a list item splits the list, so renumbering starts on the
			// line after it.
			if (!isOrderedList && wasOrderedList)
			{
				updateNumberedList = true;
				lineToUpdateInNumberedList = lineNum + 1;
			}

			// Sorting, status and renumbering wait until the last line of a paragraph, so they run
			// once per paragraph rather than once per line.
			if (e.isFinalInSeries)
			{
				UpdateRegionBordersIfNeeded();

				if (updateNumberedList)
				{
					UpdateOrderedList(lineToUpdateInNumberedList, e.cursorState);
				}
			}
		}

		private void UpdateOrderedList(int lastModifiedOrderedListLineNumber, CursorState cursorState)
		{
			// This walks up to the first line of the contiguous ordered list that contains the
			// edited line.
			int lineToStart = lastModifiedOrderedListLineNumber - 1;
			while (lineToStart >= 0)
			{
				if (!MarkdownParseUtilities.IsOrderedList(GetLogicalLine(lineToStart)))
				{
					break;
				}
				lineToStart--;
			}
			lineToStart++;
			int lineNumOfOrderedList = lineToStart;

			int maxIndentLevels = 99;
			// indentNumbers holds the last number used at each tab depth. tabCount must stay below
			// 99.
			int[] indentNumbers = new int[maxIndentLevels];

			while (lineToStart < LineCount)
			{
				string lineText = GetLogicalLine(lineToStart);
				int tabCount;
				if (!MarkdownParseUtilities.IsOrderedList(lineText, out tabCount))
				{
					break;
				}

				string textAfterBlockquote;
				MarkdownParseUtilities.GetBlockquoteLevel(lineText, out textAfterBlockquote);
				int lengthBeforeOrderedListNumber = lineText.Length - textAfterBlockquote.Length;

				int checkAgainstNumber = MarkdownParseUtilities.GetOrderedListNumber(textAfterBlockquote);
				if (lineToStart == lineNumOfOrderedList)
				{
					// The first item keeps its number, so a list that starts at 5 stays at 5.
					indentNumbers[tabCount] = checkAgainstNumber;
				}
				else
				{
					int expectedNumber = indentNumbers[tabCount] + 1;
					// Deeper levels are reset so that a nested list under the next item starts
					// again. A nested item that has no earlier sibling becomes 1.
					for (int i = tabCount + 1; i < maxIndentLevels; i++)
					{
						// we are going to a less indented level, clear and start over
						indentNumbers[i] = 0;
					}
					indentNumbers[tabCount] = expectedNumber;
					if (checkAgainstNumber != expectedNumber)
					{
						// fix it
						TextPosition insertPosition = new TextPosition(lineToStart, lengthBeforeOrderedListNumber);

						string deletionText = string.Format("{0}", checkAgainstNumber);
						// The tabs and the digits are deleted together, then rewritten with the
						// expected number, for example "\t\t7" becomes "\t\t3".
						int deleteLength = deletionText.Length + tabCount;
						DeleteText(insertPosition, deleteLength, ActionSource.Auto, cursorState);

						StringBuilder builder = new StringBuilder();
						for (int i = 0; i < tabCount; i++)
						{
							builder.Append("\t");
						}
						builder.Append(string.Format("{0}", expectedNumber));

						InsertText(insertPosition, builder.ToString(), ActionSource.Auto, cursorState, false);
					}
				}

				lineToStart++;
			}

		}

		// sort by line number
		private void SortRegionBorders()
		{
			regionBorders.Sort(comparison: delegate (RegionBorder x, RegionBorder y) { return (x.LineNumber - y.LineNumber); });
			regionBordersNeedSorting = false;
		}

		private RegionBorder GetRegionBorderFromLine(string lineText, int lineNumber)
		{
			if (IsText)
			{
				return null;
			}
			if (MarkdownParseUtilities.IsCodeRegionBorder(lineText))
			{
				return new RegionBorder(RegionType.Code, 0, lineNumber);
			}
			if (MarkdownParseUtilities.IsOrderedList(lineText))
			{
				return new RegionBorder(RegionType.OrderedList, 0, lineNumber);
			}
			int headingLevel = MarkdownParseUtilities.GetHeadingLevel(lineText);
			if (headingLevel != 0)
			{
				return new RegionBorder(RegionType.Heading, headingLevel, lineNumber);
			}
			int tableCols;
			if (MarkdownParseUtilities.IsPartOfTable(lineText, out tableCols))
			{
				return new RegionBorder(RegionType.Table, tableCols, lineNumber);
			}
			return null;
		}

		private void Document_OnNewUndoActionAvailable(object sender, EventArgs e)
		{
			OnNewUndoActionAvailable?.Invoke(sender, e);
		}

		private void Document_OnDocumentChanged(object sender, EventArgs e)
		{
			undoManager.Clear();
			regionBorders.Clear();

			// Each paragraph is walked once, from its first line. A paragraph that does not start
			// at i would mean two lines disagree about where the paragraph begins.
			for (int i = 0; i < LineCount; )
			{
				var paragraphLines = GetParagraphLinesFromLogicalLine(i, out int actualLineNumber, false);
				if (actualLineNumber != i)
				{
					throw new Exception("Logical error parsing lines");
				}

				RegionBorder rb = GetRegionBorderFromLine(paragraphLines[0], i);
				if (rb != null)
				{
					regionBorders.Add(rb);
				}
				i += paragraphLines.Count;
			}

			SetStatusForRegionBorders();
		}

		private bool RemoveRegionBorderForLine(int lineNumber)
		{
			bool retVal = false;
			// note - regionBorders in in order
			for (int i = 0; i < regionBorders.Count; i++)
			{
				if (regionBorders[i].LineNumber == lineNumber)
				{
					// Only one border is removed, because each paragraph holds at most one, on its
					// first line.
					regionBorders.Remove(regionBorders[i]);
					retVal = true;
					break;
				}
				if (regionBorders[i].LineNumber > lineNumber)
				{
					break;
				}
			}
			return retVal;
		}

		public void ClearIsDirty()
		{
			IsDirty = false;
		}

		/// <summary>
		/// Borders at or past the edited line move by delta. The saved code toggle lines move the
		/// same way, so EndMayModifyCodeStatus compares matching lines.
		/// </summary>
		private void ShiftRegionBorders(int lineNumber, int delta)
		{
			for (int i = 0; i < regionBorders.Count; i++)
			{
				if (regionBorders[i].LineNumber >= lineNumber)
				{
					regionBorders[i].LineNumber += delta;
				}
			}
			List<int> newList = new List<int>();
			foreach (int ln in savedCodeToggleLines)
			{
				int newLineNumber = ln;
				if (newLineNumber >= lineNumber)
				{
					newLineNumber += delta;
				}
				newList.Add(newLineNumber);
			}
			savedCodeToggleLines = newList;
		}

		private void SetStatusForRegionBorders()
		{
			// Code borders toggle. The first opens a region, the next closes it, and borders of
			// other types inside an open region are disabled.
			bool inCode = false; // not in note.  we need to set up the start of code regions
			int lastCodeRegionStart = -1;
			for (int i = 0; i < regionBorders.Count; i++)
			{
				RegionBorder rb = regionBorders[i];
				if (rb.RegionType == RegionType.Code)
				{
					rb.BorderStatus = inCode ? BorderStatus.TurnOff : BorderStatus.TurnOn;
					inCode = !inCode;
					lastCodeRegionStart = i;
				}
				else
				{
					if (inCode)
					{
						rb.BorderStatus = BorderStatus.Disabled;
					}
					else
					{
						rb.BorderStatus = BorderStatus.OnForThisLine;
					}
				}
			}

			// An unmatched opening fence does not open a region. It is disabled, and the borders
			// after it are restored to act on their own lines.
			if (inCode)
			{
				regionBorders[lastCodeRegionStart].BorderStatus = BorderStatus.Disabled;
				inCode = false;
				for (int i = lastCodeRegionStart + 1; i < regionBorders.Count; i++)
				{
					regionBorders[i].BorderStatus = BorderStatus.OnForThisLine;
				}
			}

			regionBordersNeedStatusSet = false;
		}

		public bool IsCode(int lineNumber)
		{
			return IsRegionType(lineNumber, RegionType.Code);
		}

		public bool IsTable(int lineNumber)
		{
			return IsRegionType(lineNumber, RegionType.Table);
		}

		public bool IsHeading(int lineNumber)
		{
			return IsRegionType(lineNumber, RegionType.Heading);
		}

		private bool IsRegionType(int lineNumber, RegionType regionType)
		{
			if (!IsMarkdown)
			{
				return false;
			}
			// The last border of this type at or before lineNumber sets the range. A single-line
			// border covers only its line, an opening border runs from the next line, and a
			// closing border ends the region just above itself.
			int startLineOfRegion = int.MaxValue;
			int endLineOfRegion = int.MaxValue;
			for (int i = 0; i < regionBorders.Count; i++)
			{
				RegionBorder rb = regionBorders[i];
				if (rb.RegionType == regionType)
				{
					switch (rb.BorderStatus)
					{
						case BorderStatus.OnForThisLine:
							startLineOfRegion = endLineOfRegion = rb.LineNumber;
							break;
						case BorderStatus.TurnOn:
							startLineOfRegion = rb.LineNumber + 1;
							endLineOfRegion = int.MaxValue;
							break;
						case BorderStatus.TurnOff:
							endLineOfRegion = rb.LineNumber - 1;
							break;
						default:
							break;
					}
				}
				// Borders are sorted by line number, so the scan stops at the first border at or
				// past the line.
				if (rb.LineNumber >= lineNumber)
				{
					break;
				}
			}
			return (lineNumber >= startLineOfRegion && lineNumber <= endLineOfRegion);
		}

		public bool IsOrderedList(int lineNumber)
		{
			for (int i = 0; i < regionBorders.Count; i++)
			{
				RegionBorder rb = regionBorders[i];
				if (rb.LineNumber == lineNumber)
				{
					if (rb.RegionType == RegionType.OrderedList)
					{
						return true;
					}
					return false;
				}
				if (rb.LineNumber > lineNumber)
				{
					return false;
				}
			}
			return false;
		}

		List<int> savedCodeToggleLines = new List<int>();

		public bool CanUndo { get { return (IsReadOnly ? false : undoManager.CanUndo); } }
		public bool CanRedo { get { return (IsReadOnly ? false : undoManager.CanRedo); } }

		public void PerformUndo(CursorState cursorState, Action<CursorState> setCursorState)
		{
			if (IsReadOnly)
			{
				return;
			}
			undoManager.PerformUndo(cursorState, setCursorState);
		}

		public void ClearRedo()
		{
			undoManager.ClearRedo();
		}

		public void PerformRedo(CursorState cursorState, Action<CursorState> setCursorState)
		{
			if (IsReadOnly)
			{
				return;
			}
			undoManager.PerformRedo(cursorState, setCursorState);
		}

		#endregion Construction

		#region Loading, Saving, and Exporting

		public string Id { get; private set; }

		public void New()
		{
			Load("");
		}

		public void Load(string text)
		{
			untitledDocNum++;
			Clear();

			// Empty or null input still leaves one empty line. A document never has zero lines.
			if (text == null) { text = ""; }
			// Splitting on '\n' and then trimming a trailing '\r' reads both LF and CRLF files.
			lines = text.Split('\n').ToList();
			if (IsSingleLine && lines.Count > 1)
			{
				lines.RemoveRange(1, lines.Count - 1);
			}
			StripLineFeeds(lines);

			CountWordsAndCharacters();
			OnDocumentChanged?.Invoke(this, EventArgs.Empty);
		}

		public void SetDocumentPath(string path)
		{
			DocumentPath = path;
		}

		/// <summary>
		/// Load a file
		/// </summary>
		/// <param name="path">Path to file.</param>
		/// <returns>true if success</returns>
		public bool LoadFile(string path)
		{
			if (!File.Exists(path))
			{
				return false;
			}
			DocumentPath = path;
			string text;
			using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
			{
				text = sr.ReadToEnd();
			}
			Load(text);
			return true;
		}

		private void StripLineFeeds(List<string> lines)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].EndsWith("\r", StringComparison.Ordinal))
				{
					lines[i] = lines[i].Substring(0, lines[i].Length - 1);
				}
			}
		}

		private void CountWordsAndCharacters()
		{
			foreach (string line in lines)
			{
				// Each line counts one extra character for its newline, so the count is one higher
				// than the text length, for example "ab\nc" counts 5.
				CharacterCount += line.Length + 1;
				WordCount += WordBreaker.Instance.CountWords(line);
			}
		}

		/// <summary>
		/// Save
		/// </summary>
		/// <returns>true if success</returns>
		public bool SaveFile(string path)
		{
			DocumentPath = path;
			try
			{
				using (StreamWriter file = new StreamWriter(DocumentPath, false, System.Text.Encoding.UTF8))
				{
					for (int i = 0; i < lines.Count; i++)
					{
						// Lines are joined by separators only, so no line ending follows the last
						// line. This mirrors how Load splits the text.
						string linefeed = i < lines.Count - 1 ? KezaPreferences.SaveWithCRLFLineEndings ? "\r\n" : "\n" : "";
						file.Write(lines[i] + linefeed);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Failed to save to {path} - exception: {ex}"));
				return false;
			}
			logger.Info(LogMessage.Create($"Saved to {path}"));
			IsDirty = false;
			return true;
		}

		private string GetInlineFontFamilies(string htmlBody)
		{
			var fonts = new HashSet<string>();
			var matches = fontRegex.Matches(htmlBody);
			foreach (Match match in matches)
			{
				if (match.Groups.Count >= 1)
				{
					for (int i = 1; i < match.Groups.Count; i++)
					{
						var splits = match.Groups[i].Value.Split(';');
						foreach (var subSplit in splits)
						{
							var subsubSplit = subSplit.Split(':');
							if (subsubSplit.Length != 2)
							{
								continue;
							}
							if (subsubSplit[0].Trim() != "font-family")
							{
								continue;
							}
							// Spaces in a family name become "+", and the normal weight and italic
							// and bold variants are requested. This builds a font query string.
							var font = $"{subsubSplit[1].Trim().Replace(" ", "+")}:{KezaViewConstants.NormalLineWeight},i,b,bi";
							fonts.Add(font);
						}
					}
				}
			}
			if (fonts.Count <= 0)
			{
				return "";
			}
			// The leading "|" joins these families onto the list in the theme's stylesheet suffix.
			return $"|{string.Join("|", fonts)}";
		}

		private string GetHtmlHeader(string title, Theme theme, string htmlBody)
		{
			string cssLinkFontFamilies;
			string css = theme.GetCSS("body", out cssLinkFontFamilies);
			string inlineFonts = GetInlineFontFamilies(htmlBody);
			cssLinkFontFamilies += inlineFonts;
			return "\r\n" +
"<head>\r\n" +
"  <title>" + title + "</title>\r\n" +
$"  <link rel='stylesheet' href='{cssLinkFontFamilies}'>\r\n" +
$"  <style>\r\n" +
$"{css}\r\n" +
$"  </style>\r\n" +
"</head>\r\n" +
"<body>\r\n";
		}

		private string GetHtmlFooter()
		{
			return
"\r\n</body>\r\n";
		}

		public bool SaveToHtml(string path, string title, Theme theme, Dictionary<string, string> replacers)
		{
			string htmlBody = GetAsHtml(0, LineCount - 1);
			string htmlPage = GetHtmlHeader(title, theme, htmlBody) + htmlBody + GetHtmlFooter();
			// Each replacer key is replaced wherever it appears in the whole page, including the
			// header.
			foreach (string key in replacers.Keys)
			{
				htmlPage = htmlPage.Replace(key, replacers[key]);
			}

			try
			{
				File.WriteAllText(path, htmlPage);
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"Failed to save HTML to {path} - exception: {ex}"));
				return false;
			}
			logger.Info(LogMessage.Create($"Saved HTML to {path}"));

			return true;
		}
		#endregion Loading, Saving, and Exporting

		#region Utility

		/// <summary>
		/// GetLogicalLine
		/// </summary>
		/// <param name="lineNum">zero-based, so Logical Line 7 corresponds to the 8th lines</param>
		public string GetLogicalLine(int lineNum, bool usePlaceholderWhenEmpty = false)
		{
			if (usePlaceholderWhenEmpty)
			{
				if (IsEmpty)
				{
					if (lineNum >= LineCountWithPlaceholder || lineNum < 0)
					{
						return null;
					}
					return placeholderLines[lineNum];
				}
			}
			if (lineNum >= LineCount || lineNum < 0)
			{
				return null;
			}
			return lines[lineNum];
		}

		private void SetLogicalLine(int lineNum, string text)
		{
			WordCount -= WordBreaker.Instance.CountWords(lines[lineNum]);
			// The same + 1 for each line is kept here, so the counts stay in step with
			// CountWordsAndCharacters.
			CharacterCount -= lines[lineNum].Length + 1;
			lines[lineNum] = text;
			WordCount += WordBreaker.Instance.CountWords(lines[lineNum]);
			CharacterCount += lines[lineNum].Length + 1;
		}

		private void RemoveLine(int lineNum)
		{
			WordCount -= WordBreaker.Instance.CountWords(lines[lineNum]);
			CharacterCount -= lines[lineNum].Length + 1;
			lines.RemoveAt(lineNum);
		}

		private void RemoveLines(int lineNum, int count)
		{
			for (int i = lineNum; i < lineNum + count; i++)
			{
				WordCount -= WordBreaker.Instance.CountWords(lines[i]);
				CharacterCount -= lines[i].Length + 1;
			}
			lines.RemoveRange(lineNum, count);
		}

		private void InsertLine(int lineNum, string text)
		{
			lines.Insert(lineNum, text);
			WordCount += WordBreaker.Instance.CountWords(lines[lineNum]);
			CharacterCount += lines[lineNum].Length + 1;
		}

		/// <summary>
		/// A single line of the document was modified.  Update the caches.
		/// </summary>
		/// <param name="lineNum">zero-based, so Logical Line 7 corresponds to the 8th lines</param>
		private int LineModified(int lineNum, ActionSource actionSource, CursorState cursorState)
		{
			IsDirty = true;

			// the paragraph will need to be reprocessed, since an inserted or deleted line may change more than one actual line (wordwrap)
			// cache
			GetParagraphRangeFromLogicalLine(lineNum, out int startingLineNum, out int endingLineNum, false);

			for (int i = startingLineNum; i <= endingLineNum; i++)
			{
				OnUpdateCacheLineModified?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineModified, i, 1, i == lineNum, i == endingLineNum, actionSource, cursorState));
			}

			// for the caller's next call in the loop
			return endingLineNum;
		}

		public void RefreshLine(int lineNum, ActionSource actionSource, CursorState cursorState)
		{
			OnUpdateCacheLineRefresh?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRefresh, lineNum, 1, false, true, actionSource, cursorState));
		}

		/// <summary>
		/// A range of lines of the document was modified.  Update the caches.
		/// </summary>
		/// <param name="lineNum">zero-based, so Logical Line 7 corresponds to the 8th lines</param>
		private void LinesInserted(int lineNum, int count, ActionSource actionSource, CursorState cursorState)
		{
			IsDirty = true;
			OnUpdateCacheLinesInserted?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineInserted, lineNum, count, true, true, actionSource, cursorState));
		}

		private void LinesRemoved(int lineNum, int count, ActionSource actionSource, CursorState cursorState)
		{
			IsDirty = true;
			OnUpdateCacheLinesRemoved?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRemoved, lineNum, count, true, true, actionSource, cursorState));
		}

		#endregion Utility

		#region Text Modification

		public TextPosition InsertText(TextPosition position, string text, CursorState cursorState)
		{
			return (InsertText(position, text, ActionSource.User, cursorState));
		}

		/// <summary>
		/// Insert text at a position.  
		/// </summary>
		/// <param name="position">Position to insert text</param>
		/// <param name="text">Text to insert - can contain newlines</param>
		/// <param name="cursorState">Position of the cursor</param>
		/// <returns>New end position after inserting text</returns>
		internal TextPosition InsertText(TextPosition position, string text, ActionSource actionSource, CursorState cursorState, bool isRecursive = false)
		{
			if (IsReadOnly || text.Length == 0) { return (position); }

			bool wasEmpty = IsEmpty;
			if (IsSingleLine)
			{
				// A single-line document turns each newline into a space, so no insertion can add
				// a line.
				text = text.Replace('\n', ' ');
				text = text.Replace('\r', ' ');
			}

			string lineText = GetLogicalLine(position.LogicalLineNumber);
			// this lists stores each line (newline-delimited string) of text to be inserted
			string[] lineArray = (lineText.Substring(0, position.Offset) + text + lineText.Substring(position.Offset)).Split(new char[] { '\n', '\r' });
		
			// One typed newline (text of length 1 that splits into two lines) triggers Markdown
			// continuation. The nested call that this starts sets isRecursive to stop it from
			// triggering again.
			if (actionSource == ActionSource.User && text.Length == 1 && lineArray.Length == 2 && IsMarkdown && !isRecursive)
			{
				// if the text is being inserted into a table, be smart about whether we insert a newline
				if (MarkdownParseUtilities.IsPartOfTable(lineText, out int tableCols))
				{
					// if they hit enter at the beginning of the | table, we just insert a new line at the beginning
					if (lineText == new string('|', lineText.Length) && lineArray[1].Length > 0)
					{
						TextPosition deletePosition = new TextPosition(position.LogicalLineNumber, 0);
						DeleteText(deletePosition, lineText.Length, actionSource, cursorState);
						return (deletePosition);
					}

					StringBuilder builder = new StringBuilder();
					if (lineArray[0] != "")
					{
						if (lineArray[0].Length == 1 || lineArray[0].Substring(lineArray[0].Length - 1, 1) != "|")
						{
							// prepend an '|'
							builder.Append('|');
						}
					}
					builder.Append('\n');
					int moveRight = 0;
					// Enter at the end of a table row repeats the row's prefix on the new line and
					// places the cursor one character in.
					if (lineArray[1].Length == 0)
					{
						// if this is a bullet line, add the bullet after the newline
						string prefix = MarkdownParseUtilities.GetRepeatablePrefix(lineArray[0]);
						builder.Append(prefix);
						moveRight = 1;
					}
					else if (lineArray[1] != "")
					{
						if (lineArray[1].Length == 1 || lineArray[1].Substring(0, 1) != "|")
						{
							// append an '|'
							builder.Append('|');
						}
					}
					return (new TextPosition(InsertText(position, builder.ToString(), actionSource, cursorState, true).LogicalLineNumber, moveRight));
				}

				string prevLinePrefix = MarkdownParseUtilities.GetRepeatablePrefix(lineArray[0]);
				if (prevLinePrefix.Length > 0)
				{
					// Pressing Enter on a line that holds only a list prefix removes the prefix,
					// so an empty item ends the list. Justification prefixes are kept.
					if (lineArray[0].Length == prevLinePrefix.Length && lineArray[1].Length == 0 && !MarkdownParseUtilities.IsJustificationPrefix(prevLinePrefix))
					{
						// they hit enter on a line that is only a prefix - clear it away and just insert a newline - note we just pretend to insert a newline.
						// note that our cache is now out of sync but since we originated this insert, it will be handled.
						lineArray = new string[] { "" };
						TextPosition deletePosition = new TextPosition(position.LogicalLineNumber, 0);
						DeleteText(deletePosition, prevLinePrefix.Length, actionSource, cursorState);
						return (deletePosition);
					}

					return (InsertText(position, "\n" + prevLinePrefix, actionSource, cursorState, true));
				}
			}
			if (actionSource == ActionSource.User)
			{
				StartGroupingActions(cursorState);
			}
			BeginMayModifyCodeStatus();

			// first, save some info for the undo
			SetLogicalLine(position.LogicalLineNumber, lineArray[0]);

			// store an undo to delete the text
			undoManager.StoreAction(UndoAction.Delete(position, text.Length, cursorState), actionSource);

			if (lineArray.Length > 1)
			{
				// insert the ending portion of the text that goes after the end of this line
				for (int i = 1; i < lineArray.Length; i++)
				{
					InsertLine(position.LogicalLineNumber + i, lineArray[i]);
				}
				LinesInserted(position.LogicalLineNumber + 1, lineArray.Length - 1, actionSource, cursorState);
			}

			// calculate the changes to the text which will happen after the end of the mouse position for text position post-processing
			int length = 0;
			for (int i = 0; i < lineArray.Length; i++)
			{
				length += GetLogicalLine(position.LogicalLineNumber + i).Length;
			}
			// Each line boundary adds one newline. For example, inserting "a\nb" at offset 2 of
			// "xyz" gives "xya" and "bz": 3 + 2 + 1 - 3 = 3 characters added.
			length += lineArray.Length - 1; // newlines that are part of the lines
			int sizeChange = length - lineText.Length;
			OnUpdateTextPositions?.Invoke(this, TextChangesSummaryEventArgs.Inserted(position, sizeChange));

			// Each LineModified call handles a whole paragraph and returns its last line, so the
			// loop steps to the line after it and stops once every inserted line is covered.
			for (int i = LineModified(position.LogicalLineNumber, actionSource, cursorState); i < position.LogicalLineNumber + lineArray.Length; i = LineModified(i, actionSource, cursorState), i++) ;
			EndMayModifyCodeStatus(actionSource, cursorState);
			if (actionSource == ActionSource.User)
			{
				StopGroupingActions(cursorState);
			}
			if (wasEmpty != IsEmpty)
			{
				OnPlaceholderUpdateNeeded?.Invoke(this, EventArgs.Empty);
			}

			// The size is measured again because the modification events can rewrite lines, for
			// example by renumbering a list.
			length = 0;
			for (int i = 0; i < lineArray.Length; i++)
			{
				length += GetLogicalLine(position.LogicalLineNumber + i).Length;
			}
			length += lineArray.Length - 1; // newlines that are part of the lines
			sizeChange = length - lineText.Length;

			OnTextChanged?.Invoke(this, TextChangesSummaryEventArgs.Inserted(position, sizeChange));

			// Return the newly calculated text position.
			return (CalculateTextPositionAtDistance(position, sizeChange));
		}

		public TextPosition CalculateTextPositionAtDistance(TextPosition position, int distance)
		{
			if (distance == 0)
			{
				return (position);
			}

			int lineNumber = position.LogicalLineNumber;
			int offset = position.Offset;
			int neededLength = distance;

			if (distance > 0)
			{
				string lineText;

				do
				{
					lineText = GetLogicalLine(lineNumber);

					int lengthLeft = lineText.Length - offset;
					if (lengthLeft >= neededLength)
					{
						return (new TextPosition(lineNumber, offset + neededLength));
					}
					// The + 1 counts the newline that is crossed when moving to the next line. A
					// distance past the end stops at the end of the last line.
					neededLength -= lengthLeft + 1;
					lineNumber++;
					offset = 0;

				} while (lineNumber < LineCount);
				return (new TextPosition(lineNumber - 1, lineText.Length));
			}
			else
			{
				neededLength = -neededLength;

				while (true)
				{
					int lengthLeft = offset;
					if (lengthLeft >= neededLength)
					{
						return (new TextPosition(lineNumber, offset - neededLength));
					}
					// Moving backward across a line start costs one for the newline. A distance
					// before the start stops at the start of the document.
					neededLength -= lengthLeft + 1;
					lineNumber--;
					if (lineNumber < 0)
					{
						return (StartOfDocumentPosition);
					}
					offset = GetLogicalLine(lineNumber).Length;
				}
			}
		}

		public int GetDistanceBetweenTextPositions(TextPosition start, TextPosition end)
		{
			if (start.LogicalLineNumber == end.LogicalLineNumber)
			{
				// same Logical line, so simple calculation
				return (end.Offset - start.Offset);
			}
			if (start > end)
			{
				// cannot happen with our current callers, but for safety
				TextPosition temp = start;
				start = end;
				end = temp;
			}

			int distance = 0;
			// Logical Line of start location
			distance += GetLogicalLine(start.LogicalLineNumber).Length - start.Offset + 1; // 1 for newline
			for (int i = start.LogicalLineNumber + 1; i < end.LogicalLineNumber; i++)
			{
				distance += GetLogicalLine(i).Length + 1; // 1 for newline
			}
			distance += end.Offset;
			return (distance);
		}

		public TextPosition DeleteText(TextPosition startPosition, TextPosition endPosition, CursorState cursorState)
		{
			if (IsReadOnly) { return (startPosition); }
			return (DeleteRange(startPosition, endPosition, ActionSource.User, cursorState));
		}

		public TextPosition DeleteText(TextPosition position, int textLength, CursorState cursorState)
		{
			if (IsReadOnly) { return (position); }
			return (DeleteText(position, textLength, ActionSource.User, cursorState));
		}

		/// <summary>
		/// Delete text at a position for the length specified.  If len is negative, delete backwards.
		/// </summary>
		/// <param name="position">Position to delete text</param>
		/// <param name="textLength">Length of text to delete</param>
		/// <param name="cursorState">Position of the cursor</param>
		/// <returns>Position where text is deleted</returns>
		internal TextPosition DeleteText(TextPosition position, int textLength, ActionSource actionSource, CursorState cursorState)
		{
			TextPosition endPosition = CalculateTextPositionAtDistance(position, textLength);

			if (endPosition < position)
			{
				return (DeleteRange(endPosition, position, actionSource, cursorState));
			}
			else
			{
				return (DeleteRange(position, endPosition, actionSource, cursorState));
			}
		}

		/// <summary>
		/// Delete text at a position for the length specified.
		/// </summary>
		/// <param name="startPosition">Position to start deleting text</param>
		/// <param name="endPosition">Position to end deleting text</param>
		/// <param name="cursorState">Position of the cursor</param>
		/// <returns>Deleted position</returns>
		private TextPosition DeleteRange(TextPosition startPosition, TextPosition endPosition, ActionSource actionSource, CursorState cursorState)
		{
			if (IsReadOnly) { return (startPosition); }
			if (actionSource == ActionSource.User)
			{
				StartGroupingActions(cursorState);
			}
			BeginMayModifyCodeStatus();

			bool wasEmpty = IsEmpty;
			// first, save some info for the undo
			string text = GetTextRange(startPosition, endPosition);
			undoManager.StoreAction(UndoAction.Insert(startPosition, text, cursorState), actionSource);

			if (startPosition.LogicalLineNumber == endPosition.LogicalLineNumber)
			{
				// Simple case, single line
				// remove text
				string lineText = GetLogicalLine(startPosition.LogicalLineNumber);
				lineText = lineText.Substring(0, startPosition.Offset) + lineText.Substring(endPosition.Offset);
				SetLogicalLine(startPosition.LogicalLineNumber, lineText);

				// fix caches
				LineModified(startPosition.LogicalLineNumber, actionSource, cursorState);
			}
			else
			{
				// this is multi-line change
				// remove text on first line
				string lineText = GetLogicalLine(startPosition.LogicalLineNumber);
				lineText = lineText.Substring(0, startPosition.Offset);
				string endingText = GetLogicalLine(endPosition.LogicalLineNumber);
				endingText = endingText.Substring(endPosition.Offset);
				SetLogicalLine(startPosition.LogicalLineNumber, lineText + endingText);

				// delete remaining lines
				int lineDelCount = endPosition.LogicalLineNumber - startPosition.LogicalLineNumber;
				if (lineDelCount > 0)
				{
					// The end line's text that follows the end offset was already joined onto the
					// start line, so start + 1 through the end line are removed.
					RemoveLines(startPosition.LogicalLineNumber + 1, lineDelCount);
					LinesRemoved(startPosition.LogicalLineNumber + 1, lineDelCount, actionSource, cursorState);
				}
				// fix caches
				LineModified(startPosition.LogicalLineNumber, actionSource, cursorState);
			}
			EndMayModifyCodeStatus(actionSource, cursorState);
			if (actionSource == ActionSource.User)
			{
				StopGroupingActions(cursorState);
			}
			if (wasEmpty != IsEmpty)
			{
				OnPlaceholderUpdateNeeded?.Invoke(this, EventArgs.Empty);
			}

			OnUpdateTextPositions?.Invoke(this, TextChangesSummaryEventArgs.Deleted(startPosition, endPosition));
			OnTextChanged?.Invoke(this, TextChangesSummaryEventArgs.Deleted(startPosition, endPosition));
			return (startPosition);
		}

		/// <summary>
		/// This must run before the edit so the old code toggle lines are saved for the comparison
		/// afterward.
		/// </summary>
		private void BeginMayModifyCodeStatus()
		{
			SaveCodeStatusToList(savedCodeToggleLines);
		}
		private void SaveCodeStatusToList(List<int> list)
		{
			list.Clear();
			foreach (RegionBorder rb in regionBorders)
			{
				if (rb.RegionType == RegionType.Code)
				{
					if (rb.BorderStatus == BorderStatus.TurnOn)
					{
						// A toggle line is the first line whose code status flips: the line after
						// an opening fence, and the closing fence itself.
						list.Add(rb.LineNumber + 1);
					}
					else if (rb.BorderStatus == BorderStatus.TurnOff)
					{
						list.Add(rb.LineNumber);
					}
				}
			}
		}

		private void EndMayModifyCodeStatus(ActionSource actionSource, CursorState cursorState)
		{
			List<int> newCodeToggleLines = new List<int>();
			SaveCodeStatusToList(newCodeToggleLines);

			bool isCode = false;
			bool isNewCode = false;
			int codeTogglePosition = 0;
			int newCodeTogglePosition = 0;

			// The code status before and after the edit is replayed line by line, and only lines
			// whose status differs are refreshed.
			for (int i = 0; i < LineCount; i++)
			{
				if (codeTogglePosition < savedCodeToggleLines.Count && savedCodeToggleLines[codeTogglePosition] == i)
				{
					isCode = !isCode;
					codeTogglePosition++;
				}
				if (newCodeTogglePosition < newCodeToggleLines.Count && newCodeToggleLines[newCodeTogglePosition] == i)
				{
					isNewCode = !isNewCode;
					newCodeTogglePosition++;
				}

				if (isCode != isNewCode)
				{
					// Code status changed on this line, so it needs to be refreshed
					OnUpdateCacheLineRefresh?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRefresh, i, 1, false, false, actionSource, cursorState));
				}
			}
		}

		public string GetAsHtml(int startLineNum, int endLineNum)
		{
			string commonMark = GetAsCommonMark(startLineNum, endLineNum);

			// The task-list and pipe-table extensions are needed for the "- [ ]" items and table
			// rows that GetAsCommonMark writes.
			var pipeline = new MarkdownPipelineBuilder().UseTaskLists().UsePipeTables().Build();
			return Markdown.ToHtml(commonMark, pipeline);
		}

		public string GetAsCommonMark(int startLineNum, int endLineNum)
		{
			using (TableInfoCache cache = new TableInfoCache(null, this))
			{
				StringBuilder builder = new StringBuilder();
				string lineEnding = KezaPreferences.SaveWithCRLFLineEndings ? "\r\n" : "\n";

				for (int i = startLineNum; i <= endLineNum; i++)
				{
					var tableInfo = cache.GetTableInfo(i);
					bool startsTable = (tableInfo != null) && (tableInfo.StartLine == i);

					if (startsTable)
					{
						builder.Append(lineEnding);
					}

					string lineText = GetLogicalLine(i);
					string parseText, originalText = parseText = lineText;
					Justification justification = Justification.Default;
					BulletType bulletType = BulletType.None;

					bool isCodeFence = lineText.StartsWith("```", StringComparison.OrdinalIgnoreCase);
					// A blank line is added before an opening fence that is not already inside
					// code, so it starts a new block.
					if (isCodeFence && !IsCode(i - 1))
					{
						builder.Append(lineEnding);
					}

					if (!IsCode(i))
					{
						// remove blockquote - it will be added in again later
						MarkdownParseUtilities.GetBlockquoteLevel(lineText, out parseText);

						// remove whitespace - it will be added in again later
						string blockquotePrefix = lineText.Substring(0, lineText.Length - parseText.Length);

						justification = MarkdownParseUtilities.GetJustification(parseText, out parseText);

						// see if we should turn bulleted lines into "-"s
						int tabCount;
						bulletType = MarkdownParseUtilities.GetBulletType(parseText, out tabCount);
						parseText = parseText.Substring(tabCount);

						if (justification != Justification.Default)
						{
							// A justified line is wrapped in a span with blank lines on both
							// sides, so the Markdown inside is still parsed.
							builder.Append(lineEnding + "<span style='" + MarkdownParseUtilities.GetStyleForJustification(justification) + "'>" + lineEnding + lineEnding);
						}

						builder.Append(blockquotePrefix);

						for (int j = 0; j < tabCount; j++)
						{
							builder.Append("\t");
						}
						if (bulletType == BulletType.Todo)
						{
							parseText = "- [ ] " + parseText.Substring(2);
						}
						else if (bulletType == BulletType.Done)
						{
							parseText = "- [x] " + parseText.Substring(2);
						}

						parseText = StandardizeMarkdown(parseText);
					}

					builder.Append(parseText);

					if (!IsCode(i) && !IsTable(i) && !isCodeFence)
					{
						if (justification != Justification.Default)
						{
							builder.Append(lineEnding + lineEnding + "</span>" + lineEnding);
						}
						// add <br> before empty lines, to ensure we get a blank line on web, like we have on desktop
						if (originalText.Length > 0 && !NextLineIsEmpty(i) && !IsHeading(i) && bulletType == BulletType.None)
						{
							// do not do this on last line of empty line to allow us to still do the <code> <table> language style stuff easily
							builder.Append("<br>");
						}

						// Two empty lines in a row keep a visible blank line in the HTML.
						if (originalText.Length == 0 && NextLineIsEmpty(i))
						{
							builder.Append("<br>");
						}
					}
					if (startsTable)
					{
						// pad out endings
						int rowColumns = MarkdownParseUtilities.GetColumnsFromTableLine(originalText, out _).Length;
						// A short header row is padded with pipes up to the table's column count,
						// and a "---|" separator row is added after it.
						if (rowColumns < tableInfo.Columns)
						{
							int numToAdd = tableInfo.Columns - rowColumns;
							builder.Append(new string('|', numToAdd));
						}
						builder.Append(lineEnding);

						builder.Append("|");
						for (int c = 0; c < tableInfo.Columns; c++)
						{
							builder.Append("---|");
						}
					}

					builder.Append(lineEnding);

					if (tableInfo != null && (tableInfo.EndLine == i))
					{
						builder.Append(lineEnding);
					}

					if (isCodeFence && !IsCode(i + 1))
					{
						builder.Append(lineEnding);
					}
				}
				return (builder.ToString());
			}
		}

		private string StandardizeMarkdown(string input)
		{
			if (MarkdownParseUtilities.IsHorizonalRule(input))
			{
				return input;
			}

			var ops = new List<TextOp>();
			var formats = new FormatTagInfo[] { MarkdownParseUtilities.subFormatTagInfo, MarkdownParseUtilities.superFormatTagInfo, MarkdownParseUtilities.strikeFormatTagInfo, MarkdownParseUtilities.underlineFormatTagInfo, MarkdownParseUtilities.spanFormatTagInfo };
			int i = 0;
			int offset = 0;
			int startAt = offset;
			string maskedInput = input;
			while (i < formats.Length)
			{

				FormatTagInfo info = formats[i];
				string textMarker = info.textMarker;
				string textMarkerEnd = info.textMarkerEnd;
				if (MarkdownParseUtilities.FindMatchedSet(maskedInput, textMarker, textMarkerEnd, startAt, info.ignoreInMidText,
					info.endingIsOptional, out int selStart, out int selEnd, out bool hasEnd))
				{
					if (!hasEnd)
					{
						textMarkerEnd = "";
					}
					if (info == MarkdownParseUtilities.strikeFormatTagInfo)
					{
						ops.Add(new TextOp(selStart, textMarker.Length, "<s>"));
						ops.Add(new TextOp(selEnd, textMarkerEnd.Length, "</s>"));
					}
					else if (info == MarkdownParseUtilities.subFormatTagInfo)
					{
						ops.Add(new TextOp(selStart, textMarker.Length, "<sub>"));
						ops.Add(new TextOp(selEnd, textMarkerEnd.Length, "</sub>"));
					}
					else if (info == MarkdownParseUtilities.superFormatTagInfo)
					{
						ops.Add(new TextOp(selStart, textMarker.Length, "<sup>"));
						ops.Add(new TextOp(selEnd, textMarkerEnd.Length, "</sup>"));
					}
					else if (info == MarkdownParseUtilities.underlineFormatTagInfo)
					{
						ops.Add(new TextOp(selStart, textMarker.Length, "<u>"));
						ops.Add(new TextOp(selEnd, textMarkerEnd.Length, "</u>"));
					}
					else if (info == MarkdownParseUtilities.spanFormatTagInfo)
					{
						// more complex, but we support subsets
						string attributeString = MarkdownParseUtilities.GetAttributesString(maskedInput.Substring(selStart, selEnd - selStart), out int startIndex, out int length);
						if (attributeString != null)
						{
							// The two characters at each end of the attribute block are cut off,
							// leaving only the attribute text.
							attributeString = " " + attributeString.Substring(2, attributeString.Length - 4);
							ops.Add(new TextOp(selStart + startIndex, length, ""));
						}
						ops.Add(new TextOp(selStart, textMarker.Length, "<span" + attributeString + ">"));
						ops.Add(new TextOp(selEnd, textMarkerEnd.Length, "</span>"));
					}

					// When the start and end markers are the same, the search continues after the
					// end. When they differ, it continues just inside the opening marker, so
					// nested pairs are found.
					if (textMarker == textMarkerEnd)
					{
						startAt = selEnd + 1;
					}
					else
					{
						startAt = selStart + textMarker.Length;
					}

					// there is no way to specify SUB or SUPERSCRIPT, so we have to remove them from other scans if they are contained
					StringBuilder sb = new StringBuilder();
					sb.Append(maskedInput.Substring(0, selStart));
					for (int k = 0; k < textMarker.Length; k++)
					{
						sb.Append(MarkdownParseUtilities.FillerCharacter);
					}
					int midTextLength = selEnd - (selStart + textMarker.Length);
					if (!info.supportsSubItems)
					{
						// we have to wipe out any further format information inside because it will conflict with our XML
						for (int k = 0; k < midTextLength; k++)
						{
							sb.Append(MarkdownParseUtilities.FillerCharacter);
						}
					}
					else
					{
						sb.Append(maskedInput.Substring(selStart + textMarker.Length, midTextLength));
					}
					for (int k = 0; k < textMarkerEnd.Length; k++)
					{
						sb.Append(MarkdownParseUtilities.FillerCharacter);
					}
					sb.Append(maskedInput.Substring(selEnd + textMarkerEnd.Length));
					maskedInput = sb.ToString();
				}
				else
				{
					i++;
					startAt = offset;
				}
			}

			string tempOutput = TextOp.ExecuteTextOperations(input, ops);
			string maskedOutput = tempOutput;
			ops.Clear();

			string newSpanMergeTag = null;
			while (true)
			{
				// look for our span flag
				string attributeTag = MarkdownParseUtilities.GetAttributesString(maskedOutput, out int startIndex, out int length);
				if (attributeTag == null)
				{
					break; // while
				}

				if (newSpanMergeTag == null)
				{
					// first time
					newSpanMergeTag = " " + attributeTag.Substring(2, attributeTag.Length - 4);
				}

				ops.Add(new TextOp(startIndex, length, ""));
				// we need to match the length we remove
				maskedOutput = maskedOutput.Substring(0, startIndex) + new string(MarkdownParseUtilities.FillerCharacter[0], length) + maskedOutput.Substring(startIndex + length);
			}

			// Attribute blocks are all removed, and one span using the first block's attributes
			// wraps the whole line.
			if (newSpanMergeTag != null)
			{
				// only add one set of spans
				ops.Add(new TextOp(0, 0, "<span" + newSpanMergeTag + ">"));
				ops.Add(new TextOp(tempOutput.Length, 0, "</span>"));
			}

			return (TextOp.ExecuteTextOperations(tempOutput, ops));
		}

		private bool NextLineIsEmpty(int lineNum)
		{
			if (lineNum >= LineCount - 1)
			{
				return true;
			}
			return GetLogicalLine(lineNum + 1).Length == 0;
		}

		private bool PreviousLineIsEmpty(int lineNum)
		{
			if (lineNum == 0)
			{
				return true;
			}
			return GetLogicalLine(lineNum - 1).Length == 0;
		}

		public string GetText()
		{
			return (GetTextRange(StartOfDocumentPosition, EndOfDocumentPosition));
		}

		public string GetTextRange(TextPosition startPosition, TextPosition endPosition)
		{
			if (startPosition == TextPosition.Undefined || endPosition == TextPosition.Undefined)
			{
				return ("");
			}
			if (startPosition.LogicalLineNumber == endPosition.LogicalLineNumber)
			{
				return (GetLogicalLine(startPosition.LogicalLineNumber).Substring(startPosition.Offset, endPosition.Offset - startPosition.Offset));
			}

			string firstLineText = GetLogicalLine(startPosition.LogicalLineNumber).Substring(startPosition.Offset);
			string lastLineText = GetLogicalLine(endPosition.LogicalLineNumber).Substring(0, endPosition.Offset);

			StringBuilder builder = new StringBuilder();
			builder.Append(firstLineText + "\n");
			for (int i = startPosition.LogicalLineNumber + 1; i < endPosition.LogicalLineNumber; i++)
			{
				builder.Append(GetLogicalLine(i) + "\n");
			}
			builder.Append(lastLineText);

			return (builder.ToString());
		}

		/// <summary>
		/// Get all of the text from the line at textPosition.Offset into the word it is within
		/// </summary>
		public string GetWordAt(TextPosition textPosition, out TextPosition start, out TextPosition end)
		{
			string lineText = GetLogicalLine(textPosition.LogicalLineNumber);
			char[] lineChars = lineText.ToCharArray();

			bool changed = false;
			SkiaTextHelper.Instance.FindAllEmoji(lineText, (index, length) =>
			{
				changed = true;
				// Emoji are blanked to spaces in a copy of the line, so they never count as part
				// of a word.
				for (int i = index; i < index + length; i++)
				{
					lineChars[i] = ' ';
				}
			});
			if (changed)
			{
				lineText = new string(lineChars);
			}

			// A position at the end of the line, or on a character that is not part of a word,
			// returns an empty word with start equal to end.
			if (textPosition.Offset >= lineText.Length || !WordBreaker.Instance.IsWordCharacter(lineText[textPosition.Offset]))
			{
				start = end = textPosition;
				return ("");
			}

			int startIndex = -1;
			for (int i = textPosition.Offset; i >= 0; i--)
			{
				if (!WordBreaker.Instance.IsWordCharacter(lineText[i]))
				{
					break;
				}
				startIndex = i;
			}
			int endIndex = -1;
			for (int i = textPosition.Offset; i < lineText.Length; i++)
			{
				if (!WordBreaker.Instance.IsWordCharacter(lineText[i]))
				{
					break;
				}
				endIndex = i;
			}
			start = new TextPosition(textPosition.LogicalLineNumber, startIndex);
			end = new TextPosition(textPosition.LogicalLineNumber, endIndex + 1);
			return (lineText.Substring(startIndex, endIndex - startIndex + 1));
		}

		public bool IsMidWord(TextPosition position)
		{
			string lineText = GetLogicalLine(position.LogicalLineNumber);
			WordBreaker.Instance.GetLeftRightCharacters(lineText, position.Offset, out char left, out char right);
			return WordBreaker.Instance.IsWordCharacter(left) && WordBreaker.Instance.IsWordCharacter(right);
		}
		public bool IsStartOfWord(TextPosition position)
		{
			string lineText = GetLogicalLine(position.LogicalLineNumber);
			WordBreaker.Instance.GetLeftRightCharacters(lineText, position.Offset, out char left, out char right);
			return !WordBreaker.Instance.IsWordCharacter(left) && WordBreaker.Instance.IsWordCharacter(right);
		}
		public bool IsEndOfWord(TextPosition position)
		{
			string lineText = GetLogicalLine(position.LogicalLineNumber);
			WordBreaker.Instance.GetLeftRightCharacters(lineText, position.Offset, out char left, out char right);
			return WordBreaker.Instance.IsWordCharacter(left) && !WordBreaker.Instance.IsWordCharacter(right);
		}

		/// <summary>
		/// Gets the paragraph range from a Logical line, which may return a range of lines
		/// i.e. Logical line may be 3, which returns paragraphLines = {4, 5}, which are all part of a single paragraph, which is 3, 4, 5
		/// </summary>
		private void GetParagraphRangeFromLogicalLine(int lineNum, out int startingLineNum, out int endingLineNum, bool usePlaceholderWhenEmpty)
		{
			List<string> paragraphLines = GetParagraphLinesFromLogicalLine(lineNum, out startingLineNum, usePlaceholderWhenEmpty);
			endingLineNum = startingLineNum + paragraphLines.Count - 1;
		}

		public List<string> GetParagraphLinesFromLogicalLine(int lineNum, out int startLineNum, bool usePlaceholderWhenEmpty)
		{
			List<string> finalLines = new List<string>();

			// performance optimization to avoid two adds
			LinkedList<string> paragraphBeforeLines = new LinkedList<string>();

			startLineNum = lineNum;
			if (lineNum < (usePlaceholderWhenEmpty ? LineCountWithPlaceholder : LineCount))
			{
				string lineText = GetLogicalLine(lineNum, usePlaceholderWhenEmpty);
				if (!IsMarkdown || MarkdownParseUtilities.IsStandaloneLine(lineText))
				{
					finalLines.Add(lineText);
				}
				else
				{
					// This walk goes backward to the previous standalone line to find where the
					// wrapped paragraph starts. If every earlier line starts with four spaces, the
					// lines are indented code and the paragraph starts at lineNum.
					int i = lineNum - 1;
					bool lastParagraphBeforeLineIsIndentedCode = true;
					for (; i >= 0; i--)
					{
						string prevLineText = GetLogicalLine(i);
						if (MarkdownParseUtilities.IsStandaloneLine(prevLineText))
						{
							break;
						}
						if (!prevLineText.StartsWith("    ", StringComparison.OrdinalIgnoreCase))
						{
							lastParagraphBeforeLineIsIndentedCode = false;
						}
						startLineNum = i;
						paragraphBeforeLines.AddFirst(prevLineText);
					}

					if (lastParagraphBeforeLineIsIndentedCode)
					{
						startLineNum = lineNum;
					}
					else
					{
						finalLines.AddRange(paragraphBeforeLines);
					}

					finalLines.Add(lineText);

					// For indented code that continues, lines after it are not joined, because an
					// indented code block ends at each line.
					if (!lastParagraphBeforeLineIsIndentedCode || !lineText.StartsWith("    ", StringComparison.OrdinalIgnoreCase))
					{
						// markdown indented code spans just end
						i = lineNum + 1;
						for (; i < LineCount; i++)
						{
							string nextLineText = GetLogicalLine(i);
							if (MarkdownParseUtilities.IsStandaloneLine(nextLineText))
							{
								break;
							}
							finalLines.Add(nextLineText);
						}
					}
				}
			}

			return finalLines;
		}

		/// <summary>
		/// Get the entire paragraph from a logical line.  Includes the logical line
		/// </summary>
		public void GetParagraphFromLogicalLine(int lineNum, out string lineText, out string previousTextInParagraph, out string nextTextInParagraph, bool usePlaceholderWhenEmpty)
		{
			var paragraphLines = GetParagraphLinesFromLogicalLine(lineNum, out int startingParagraphLineNum, usePlaceholderWhenEmpty);
			if (paragraphLines.Count == 0)
			{
				lineText = "";
				previousTextInParagraph = nextTextInParagraph = "";
				return;
			}

			StringBuilder nextTextBuilder = new StringBuilder();
			StringBuilder previousTextBuilder = new StringBuilder();
			// Entries from before lineNum are joined with a trailing space, and entries after it
			// with a leading space. This mirrors how wrapped lines are merged into one paragraph.
			for (int i = startingParagraphLineNum; i < lineNum; i++)
			{
				previousTextBuilder.Append(paragraphLines[i - startingParagraphLineNum] + " ");
			}

			lineText = paragraphLines[lineNum - startingParagraphLineNum];

			for (int i = lineNum + 1; (i - startingParagraphLineNum) < paragraphLines.Count; i++)
			{
				nextTextBuilder.Append(" " + paragraphLines[i - startingParagraphLineNum]);
			}

			previousTextInParagraph = previousTextBuilder.ToString();
			nextTextInParagraph = nextTextBuilder.ToString();
		}

		/// <summary>
		/// Apply a format
		/// </summary>
		internal void ApplyFormatting(ToggleFormatFlagType flagType, TextPosition start, TextPosition end, out TextPosition newStart, out TextPosition newEnd, ActionSource actionSource, CursorState cursorState)
		{
			ApplyFormatting(flagType, start, end, out newStart, out newEnd, actionSource, cursorState, false, FormattingAction.Undecided, false);
		}

		internal void RemoveFormatting(ToggleFormatFlagType flagType, TextPosition start, TextPosition end, out TextPosition newStart, out TextPosition newEnd, ActionSource actionSource, CursorState cursorState)
		{
			// Removing runs the apply path with doNotApplyIfOnEverywhere, then applies again to
			// the adjusted range to restore formatting that was only partly removed.
			ApplyFormatting(flagType, start, end, out newStart, out newEnd, actionSource, cursorState, false, FormattingAction.Undecided, true);
			// put it back on if some of it has been removed
			ApplyFormatting(flagType, newStart, newEnd, out newStart, out newEnd, actionSource, cursorState, false, FormattingAction.Undecided, false);
		}

		public FormattingState GetFormattingState(ToggleFormatFlagType flagType, TextPosition start, TextPosition end, CursorState cursorState)
		{
			TextPosition newStart, newEnd;
			return (ApplyFormatting(flagType, start, end, out newStart, out newEnd, ActionSource.Auto, cursorState, false, FormattingAction.GetFormattingState, false));
		}

		public FormatTagInfo[] FormatTagInfos
		{
			get
			{
				switch (DocumentType)
				{
					case DocumentType.Markdown:
						return (MarkdownParseUtilities.traditionalMarkdownFormatTagInfos);
					case DocumentType.CompactMarkdown:
						return (MarkdownParseUtilities.shortenedMarkdownFormatTagInfos);
					default:
						return (null);
				}
			}
		}

		public FormatTagInfo[] NonInterferingFormatTagInfos
		{
			get
			{
				return (MarkdownParseUtilities.nonInterferingMarkdownFormatTagInfos);
			}
		}
		public TextPosition StartOfDocumentPosition
		{
			get
			{
				return (new TextPosition(0, 0));
			}
		}

		public TextPosition EndOfDocumentPosition
		{
			get
			{
				int lineCount = LineCount;
				int len = GetLogicalLine(lineCount - 1).Length;
				return (new TextPosition(lineCount - 1, len));
			}
		}

		public bool IsDirty { get; private set; }

		private Justification GetDefaultJustificationIgnoringTheme(ParagraphType paragraphType)
		{
			// use default here, as we are serializing to XML and do not care about font theme settings
			return (Justification.Default);
		}

		/// <summary>
		/// Format the selection
		/// </summary>
		private FormattingState ApplyFormatting(ToggleFormatFlagType flagType, TextPosition start, TextPosition end, out TextPosition newStart, out TextPosition newEnd, ActionSource actionSource, CursorState cursorState, bool isRecursiveCall, FormattingAction formattingAction, bool doNotApplyIfOnEverywhere)
		{
			if (!IsMarkdown || (start.LogicalLineNumber >= LineCount) || (end.LogicalLineNumber >= LineCount))
			{
				newStart = start;
				newEnd = end;
				return (FormattingState.Undecided);
			}

			FormatTagInfo info = FormatTagInfos.FirstOrDefault(i => i.toggleFormatFlagType == flagType);
			if (info == null)
			{
				newStart = start;
				newEnd = end;
				return FormattingState.Undecided;
			}

			FormatTagInfo nonInterferingInfo = NonInterferingFormatTagInfos.FirstOrDefault(i => i.toggleFormatFlagType == flagType);

			string prefix, suffix;
			prefix = suffix = info.textMarker;
			int textMarkerLength = prefix.Length;

			if (start == end)
			{
				if (isRecursiveCall)
				{
					newStart = start;
					newEnd = end;
					return (FormattingState.Undecided);
				}
				// no selection, we will toggle the formatting on and off
				if (formattingAction != FormattingAction.GetFormattingState)
				{
					string lineText = GetLogicalLine(start.LogicalLineNumber);
					// With an empty selection sitting exactly between an adjacent prefix and
					// suffix, such as "**|**", the toggle removes both markers instead of nesting
					// another pair.
					if (start.Offset >= textMarkerLength && lineText.Length - start.Offset >= textMarkerLength &&
						lineText.Substring(start.Offset - textMarkerLength, textMarkerLength * 2) == prefix + suffix)
					{
						// cancel, just remove the markers (which are adjacent)
						newStart = TextPosition.FromPosition(start, -textMarkerLength);
						// The cursor goes between the two markers, so both outputs are the same
						// position.
						newEnd = newStart; // !!
						DeleteText(newStart, TextPosition.FromPosition(start, textMarkerLength), cursorState);
						return FormattingState.On;
					}
					newStart = InsertText(start, prefix, cursorState);
					// The cursor stays between the new prefix and suffix, so typing goes inside
					// the formatting.
					newEnd = newStart; // !!
					InsertText(newStart, suffix, cursorState);
					return (FormattingState.Off);
				}
			}

			List<string> paragraphLines = GetParagraphLinesFromLogicalLine(start.LogicalLineNumber, out int paragraphStartLogicalLineNumber, false);
			TextPosition paragraphEnd = new TextPosition(paragraphStartLogicalLineNumber + paragraphLines.Count - 1, paragraphLines[paragraphLines.Count - 1].Length);
			bool extendsPastParagraph = (end.CompareTo(paragraphEnd)) > 0;
			TextPosition limitedEnd = end;
			if (extendsPastParagraph)
			{
				limitedEnd = paragraphEnd;
			}
			string paragraphText = String.Join("\n", paragraphLines.ToArray());

			bool isCode = IsCode(start.LogicalLineNumber);

			int blockquoteLevel = 0, blockquoteAndJustifyTextLength = 0;

			// Code paragraphs skip prefix parsing and keep a blockquote length of zero.
			ParagraphType paragraphType = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(paragraphText, "", out _, out blockquoteLevel, out blockquoteAndJustifyTextLength, GetDefaultJustificationIgnoringTheme);

			// A paragraph made only of its blockquote or justification prefix has nothing to
			// format, so the work moves on to the next paragraph while the original start is kept.
			if ((extendsPastParagraph || isRecursiveCall) && paragraphText.Length == blockquoteAndJustifyTextLength)
			{
				// this can be either the first pass or a recursively called paragraph (i.e. the next one)
				// nothing but the prefix here, so recursively call the next (continuing) paragraph
				newStart = start;
				TextPosition nextParagraphStart = new TextPosition(paragraphEnd.LogicalLineNumber + 1, 0);
				return ApplyFormatting(flagType, nextParagraphStart, end, out _, out newEnd, actionSource, cursorState, true, formattingAction, doNotApplyIfOnEverywhere);
			}

			// Code paragraphs are never formatted. They are only walked past so that a selection
			// running through them can reach the paragraphs after.
			if (paragraphType == ParagraphType.Code || MarkdownParseUtilities.IsCode(paragraphText, ""))
			{
				// this can be either the first pass or a recursively called paragraph (i.e. the next one)
				// strip off the last line (and, hence, the newline), and recursively call the next (continuing) paragraph
				newStart = start;
				if (extendsPastParagraph)
				{
					TextPosition nextParagraphStart = new TextPosition(paragraphEnd.LogicalLineNumber + 1, 0);
					ApplyFormatting(flagType, nextParagraphStart, end, out _, out newEnd, actionSource, cursorState, true, formattingAction, doNotApplyIfOnEverywhere);

				}
				else
				{
					newEnd = end;
				}
				return (FormattingState.Undecided);
			}

			// Remove all the markdown from the string, but build a parallel set of symbols and positions in the same order as the resulting string
			// As we iterate along the characters in the string, we will also iterate along the list of extracted markdown symbols
			// This will let us figure out if there is bold or italics already at the location and we can modify the existing set of markdown appropriately
			paragraphText = MarkdownParseUtilities.ReplaceAllFormatFlags(paragraphText, "", "", paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, FormatTagInfos, NonInterferingFormatTagInfos);

			// non-markdown-interfering must be searched first
			prefix = suffix = nonInterferingInfo.textMarker;
			textMarkerLength = prefix.Length;
			List<ToggleFormatFlag> toggleFormatFlagList = MarkdownParseUtilities.FindToggleFormatFlags(paragraphText, paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, NonInterferingFormatTagInfos);

			// get offset into text, ignoring any offset for the blockquote
			int offset = GetIndexFromTextPosition(paragraphLines, paragraphStartLogicalLineNumber, start);
			int selectionEnd = GetIndexFromTextPosition(paragraphLines, paragraphStartLogicalLineNumber, limitedEnd);

			// do not select any whitespace at the beginning of the line - i.e. bullets, numbered item, tables, code, heading, etc
			int moveOffsetBy = 0;
			int moveNewStartOffsetBy = 0;

			// The selection start is pushed past the paragraph prefix, such as a bullet, number or
			// heading marker, so markers are never placed inside it.
			int absoluteWhitespaceStartIndex = MarkdownParseUtilities.GetParagraphPrefixLength(paragraphText);
			if (absoluteWhitespaceStartIndex > offset)
			{
				int moveOffsetByAdditional = absoluteWhitespaceStartIndex - offset;
				offset += moveOffsetByAdditional;
				moveNewStartOffsetBy += moveOffsetByAdditional;
				// If the whole selection sat inside the prefix, it becomes empty at the first
				// content character.
				if (selectionEnd < offset)
				{
					// make this a zero-length selection
					// so they can continue to hit enter to repeat a list item and only have a marker there
					selectionEnd = offset;
				}
			}

			string selectedText = paragraphText.Substring(offset, selectionEnd - offset);

			// ignore whitespace at the start
			while (selectedText.Length > 0 && WordBreaker.Instance.IsWhitespace(selectedText[0])) { selectedText = selectedText.Substring(1); ++offset; ++moveNewStartOffsetBy; }

			// first, remove any leading or trailing text markers from the selection
			// this allows select-all with a **string** to not double-mark the selection
			if (selectedText.EndsWith(prefix, StringComparison.Ordinal))
			{
				selectionEnd -= textMarkerLength;
				selectedText = selectedText.Substring(0, selectedText.Length - textMarkerLength);
				moveOffsetBy += textMarkerLength;
			}
			if (selectedText.StartsWith(prefix, StringComparison.Ordinal))
			{
				offset += textMarkerLength;
				selectedText = selectedText.Substring(textMarkerLength);
				moveNewStartOffsetBy += textMarkerLength;
			}


			// without this, you cannot select from "**Sloc" in **Sloc**count:** to remove all bolding
			while (selectedText.Length > 0 && WordBreaker.Instance.IsWhitespace(selectedText[selectedText.Length - 1])) { selectedText = selectedText.Substring(0, selectedText.Length - 1); --selectionEnd; moveOffsetBy += 1; }

			// Now first look for runs of any combination and just remove them
			bool formatFlag = false;
			bool codeFlag = false;
			bool systemFlag = false;

			int toggleFlagIndex;
			// This walk goes over the flags up to the selection start to learn which formats are
			// open there. Each matching flag flips the state, so an odd count means the format is
			// on.
			for (toggleFlagIndex = 0; toggleFlagIndex < toggleFormatFlagList.Count; toggleFlagIndex++)
			{
				if (toggleFormatFlagList[toggleFlagIndex].position > offset)
				{
					break;
				}
				if (toggleFormatFlagList[toggleFlagIndex].flag == flagType)
				{
					formatFlag = !formatFlag;
					// With an empty selection, a flag exactly at the cursor counts as on, so the
					// cursor right after an opening marker reports the format as active.
					if (start == end && toggleFormatFlagList[toggleFlagIndex].position == offset)
					{
						formatFlag = true;
					}
				}

				if (toggleFormatFlagList[toggleFlagIndex].flag == ToggleFormatFlagType.Code)
				{
					codeFlag = !codeFlag;
				}

				if (toggleFormatFlagList[toggleFlagIndex].flag == ToggleFormatFlagType.System)
				{
					systemFlag = !systemFlag;
				}
			}

			bool formatStartFlag = formatFlag;
			bool codeStartFlag = codeFlag;

			// march through the selected text
			bool sawTagInText = false;
			// The selection itself is walked to learn the state at its end and whether a marker of
			// this type occurs inside it.
			for (; toggleFlagIndex < toggleFormatFlagList.Count; toggleFlagIndex++)
			{
				if (toggleFormatFlagList[toggleFlagIndex].position >= selectionEnd)
				{
					break;
				}
				if (toggleFormatFlagList[toggleFlagIndex].flag == flagType)
				{
					formatFlag = !formatFlag;
					sawTagInText = true;
				}
				if (toggleFormatFlagList[toggleFlagIndex].flag == ToggleFormatFlagType.Code)
				{
					codeFlag = !codeFlag;
				}
				if (toggleFormatFlagList[toggleFlagIndex].flag == ToggleFormatFlagType.System)
				{
					systemFlag = !systemFlag;
				}
			}
			bool formatEndFlag = formatFlag;
			bool codeEndFlag = codeFlag;

			bool formatAllowed = true;

			// disallow bold around a code section
			// disallow italic around a code section
			if (flagType != ToggleFormatFlagType.Code && (codeStartFlag || codeEndFlag))
			{
				formatAllowed = false;
			}
			// if already marked on, the default behavior is to cancel the mode, unless the caller asked us not to
			if ((formatStartFlag && formatEndFlag && !sawTagInText) && doNotApplyIfOnEverywhere)
			{
				formatAllowed = false;
			}

			FormattingState formattingState;
			// On means the format is active at both ends with no marker in between. Off means it
			// is active at neither end with no marker in between. Anything else is Mixed.
			if (formatStartFlag && formatEndFlag && !sawTagInText)
			{
				formattingState = FormattingState.On;
			}
			else if (!formatStartFlag && !formatEndFlag && !sawTagInText)
			{
				formattingState = FormattingState.Off;
			}
			else
			{
				formattingState = FormattingState.Mixed;
			}

			if (!formatAllowed || formattingAction == FormattingAction.GetFormattingState)
			{
				newStart = start;

				if (extendsPastParagraph)
				{
					TextPosition nextParagraphStart = new TextPosition(paragraphEnd.LogicalLineNumber + 1, 0);
					// The state of later paragraphs is queried too, and any that disagree make the
					// result Mixed.
					FormattingState innerFormattingState = ApplyFormatting(flagType, nextParagraphStart, end, out _, out newEnd, actionSource, cursorState, true, formattingAction, doNotApplyIfOnEverywhere);
					// we're on if we've been on and we're asking for a query
					if (innerFormattingState != FormattingState.Undecided && innerFormattingState != formattingState)
					{
						formattingState = FormattingState.Mixed;
					}
				}
				else
				{
					newEnd = end;
				}

				return (formattingState);
			}

			bool forcePrefix = false, forceSuffix = false;

			if (formattingAction == FormattingAction.Undecided)
			{
				if (!(formatStartFlag && formatEndFlag) || sawTagInText)
				{
					formattingAction = FormattingAction.TurnOn;
				}
				else
				{
					formattingAction = FormattingAction.TurnOff;
				}
			}

			// In the mixed or off case, inner markers are removed and a marker is added at each
			// end where the state differs, so the whole selection ends up inside a single run.
			if (!(formatStartFlag && formatEndFlag) || sawTagInText)
			{
				// the marker is already in the selected text, so simply remove it
				int removed = 0;
				foreach (ToggleFormatFlag flag in toggleFormatFlagList)
				{
					// Only markers strictly inside the selection are removed. removeOffset
					// accounts for characters already cut, and an opening flag's position follows
					// its marker, so the marker's length is stepped back over.
					if (flag.position > offset && flag.position < selectionEnd - (flag.isTurningOn ? 0 : textMarkerLength - 1) && flag.flag == flagType)
					{
						int removeOffset = flag.position - removed - offset;
						// if it may have been adjacent to another one, bop over that
						if (flag.isTurningOn)
						{
							removeOffset -= textMarkerLength;
						}
						selectedText = selectedText.Substring(0, removeOffset) + selectedText.Substring(removeOffset + textMarkerLength);
						removed += textMarkerLength;
					}
				}
				if (!formatStartFlag && formatEndFlag)
				{
					selectedText = prefix + selectedText;
					forcePrefix = true;
				}
				else if (formatStartFlag && !formatEndFlag)
				{
					selectedText = selectedText + suffix;
					forceSuffix = true;
				}
				else if (!formatStartFlag && !formatEndFlag)
				{
					selectedText = prefix + selectedText + suffix;
					forcePrefix = true;
					forceSuffix = true;
				}
			}

			// Turning off inside an on run closes the run before the selection and reopens it
			// after, for example *ab[cd]ef* becomes *ab*cd*ef*.
			if (formattingAction == FormattingAction.TurnOff)
			{
				selectedText = prefix + selectedText + suffix;
				forcePrefix = forceSuffix = true;
			}

			// At this point, we have removed and inserted the actual markdown we want.
			// However, there are two things to clean up around the new edges.
			// 1) *foo**bar* -> *foo*bar* and **foo*bar** -> **foo*bar*
			// 2) etc-> *foo2 <2 bar* -> *foo*2 <*2 bar* -> *foo*2 <2* bar* -> foo*2 <2 bar*
			string lhs = paragraphText.Substring(0, offset);
			string rhs = paragraphText.Substring(selectionEnd);

			bool lhsEndsWithMark = false;
			bool rhsStartsWithMark = false;

			// check for *foo**bar* -> *foo*bar*; and **foo***bar* -> **foo*bar*
			if (lhs.EndsWith(prefix, StringComparison.Ordinal) && forcePrefix)
			{
				lhs = lhs.Substring(0, lhs.Length - textMarkerLength);
				selectedText = selectedText.Substring(textMarkerLength);
				forcePrefix = false;
				lhsEndsWithMark = true;
			}
			if (rhs.StartsWith(suffix, StringComparison.Ordinal) && forceSuffix)
			{
				rhs = rhs.Substring(textMarkerLength);
				selectedText = selectedText.Substring(0, selectedText.Length - textMarkerLength);
				forceSuffix = false;
				rhsStartsWithMark = true;
			}

			// check for *foo***bar* -> **foo*bar**; and *foo*****bar* -> *foo****bar*
			if (selectedText.EndsWith(prefix + suffix, StringComparison.Ordinal) && forceSuffix)
			{
				selectedText = prefix + selectedText.Substring(0, selectedText.Length - textMarkerLength * 2);
				forcePrefix = true;
				rhsStartsWithMark = true;
			}

			paragraphText = lhs + selectedText + rhs;

			// fix up case 2  - i.e. *foo 2 <2 bar* -> *foo*2 <2 bar*
			List<Tuple<int, int>> ranges = RemoveRedundantTags(flagType, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			paragraphText = MarkdownParseUtilities.ReplaceAllFormatFlags(paragraphText, "", "", paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, NonInterferingFormatTagInfos, FormatTagInfos);

			// update and replace the paragraph text in the document - just update the ones that have changed
			prefix = suffix = info.textMarker;
			textMarkerLength = prefix.Length;
			int moveDueToFormatChange = 0;
			string[] localParagraphLines = paragraphText.Split('\n');
			List<int> changedLines = new List<int>();
			for (int i = 0; i < localParagraphLines.Length; i++)
			{
				// Only lines that changed are rewritten. The old text is stored as an undo insert,
				// and the new length as an undo delete.
				if (localParagraphLines[i] != paragraphLines[i])
				{
					TextPosition lineStart = new TextPosition(paragraphStartLogicalLineNumber + i, 0);
					undoManager.StoreAction(UndoAction.Insert(lineStart, paragraphLines[i], cursorState), ActionSource.User);
					undoManager.StoreAction(UndoAction.Delete(lineStart, localParagraphLines[i].Length, cursorState), ActionSource.User);
					SetLogicalLine(paragraphStartLogicalLineNumber + i, localParagraphLines[i]);
					// LineModified is deferred until every changed line is written, so region
					// handlers see the final paragraph text.
					changedLines.Add(paragraphStartLogicalLineNumber + i); // defer the event, since we're going to change multiple in a row in some cases
				}
			}

			// now perform the events on the changed lines
			foreach (int lineNumber in changedLines)
			{
				LineModified(lineNumber, actionSource, cursorState);
				if (lineNumber == end.LogicalLineNumber)
				{
					// The end moves by how much its line grew, minus a trailing marker that was
					// inserted, plus one that was merged into the right side, minus trimmed
					// trailing whitespace and markers. Removed redundant ranges are added back
					// here and subtracted again below for those lying before the start.
					moveDueToFormatChange = localParagraphLines[lineNumber - paragraphStartLogicalLineNumber].Length - paragraphLines[lineNumber - paragraphStartLogicalLineNumber].Length - (forceSuffix ? textMarkerLength : 0) + (rhsStartsWithMark ? textMarkerLength : 0) - moveOffsetBy;
					foreach (Tuple<int, int> range in ranges)
					{
						moveDueToFormatChange += range.Item2;
					}
				}
			}

			int extraOffsetMove = 0;
			foreach (Tuple<int, int> range in ranges)
			{
				if (range.Item1 <= start.Offset)
				{
					extraOffsetMove -= range.Item2;
					moveDueToFormatChange -= range.Item2;
				}
			}

			// The new start moves right past an inserted opening marker, left when an adjacent
			// marker was merged away, left by any removed redundant ranges before it, and right
			// past skipped prefix and whitespace.
			newStart = TextPosition.FromPosition(start, extraOffsetMove + (forcePrefix ? textMarkerLength : 0) + (lhsEndsWithMark ? -textMarkerLength : 0) + moveNewStartOffsetBy);

			if (extendsPastParagraph)
			{
				TextPosition nextParagraphStart = new TextPosition(paragraphEnd.LogicalLineNumber + 1, 0);
				FormattingState innerFormattingState = ApplyFormatting(flagType, nextParagraphStart, end, out _, out newEnd, actionSource, cursorState, true, formattingAction, doNotApplyIfOnEverywhere);
				// we're on if we've been on and we're asking for a query
				if (innerFormattingState != FormattingState.Undecided && innerFormattingState != formattingState)
				{
					formattingState = FormattingState.Mixed;
				}
			}
			else
			{
				newEnd = TextPosition.FromPosition(end, moveDueToFormatChange);
			}
			return (formattingState);
		}

		public void RemoveRedundantFormattingTags(int logicalLineNumber, CursorState cursorState)
		{
			if (IsReadOnly) { return; }
			string paragraphText = GetLogicalLine(logicalLineNumber);
			string originalParagraphText = paragraphText;
			bool isCode = IsCode(logicalLineNumber) || MarkdownParseUtilities.IsCode(paragraphText, "");

			int blockquoteLevel = 0, blockquoteAndJustifyTextLength = 0;

			ParagraphType paragraphType = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(paragraphText, "", out _, out blockquoteLevel, out blockquoteAndJustifyTextLength, GetDefaultJustificationIgnoringTheme);

			// Remove all the markdown from the string, but build a parallel set of symbols and positions in the same order as the resulting string
			// As we iterate along the characters in the string, we will also iterate along the list of extracted markdown symbols
			// This will let us figure out if there is bold or italics already at the location and we can modify the existing set of markdown appropriately
			paragraphText = MarkdownParseUtilities.ReplaceAllFormatFlags(paragraphText, "", "", paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, FormatTagInfos, NonInterferingFormatTagInfos);

			// fix up case 2  - i.e. *foo 2 <2 bar* -> *foo*2 <2 bar*
			RemoveRedundantTags(ToggleFormatFlagType.Bold, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			RemoveRedundantTags(ToggleFormatFlagType.Code, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			RemoveRedundantTags(ToggleFormatFlagType.Italic, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			RemoveRedundantTags(ToggleFormatFlagType.Strike, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			RemoveRedundantTags(ToggleFormatFlagType.Underline, ref paragraphText, blockquoteLevel, blockquoteAndJustifyTextLength, paragraphType);
			paragraphText = MarkdownParseUtilities.ReplaceAllFormatFlags(paragraphText, "", "", paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, NonInterferingFormatTagInfos, FormatTagInfos);

			if (originalParagraphText != paragraphText)
			{
				TextPosition replaceRangeStart = new TextPosition(logicalLineNumber, 0);
				// Replacing the line is grouped, so a single undo restores the original.
				StartGroupingActions(cursorState);
				DeleteText(replaceRangeStart, originalParagraphText.Length, cursorState);
				InsertText(replaceRangeStart, paragraphText, cursorState);
				StopGroupingActions(cursorState);
			}
		}

		/// <summary>
		/// Removes redundant tags, handling blockquotes
		/// </summary>
		/// <returns>The ranges of textthat were removed</returns>
		private List<Tuple<int, int>> RemoveRedundantTags(ToggleFormatFlagType flagType, ref string paragraphText, int blockquoteLevel, int blockquoteAndJustifyTextLength, ParagraphType paragraphType)
		{
			List<Tuple<int, int>> removedRanges = MarkdownParseUtilities.FindRedundantTags(flagType, paragraphText, paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, NonInterferingFormatTagInfos);
			if (removedRanges.Count > 0)
			{
				StringBuilder builder = new StringBuilder();
				int keptStart = 0;
				// removedRanges holds (start, length) pairs in ascending order. The text between
				// them is kept.
				foreach (Tuple<int, int> range in removedRanges)
				{
					string text = paragraphText.Substring(keptStart, range.Item1 - keptStart);
					keptStart = range.Item1 + range.Item2;
					builder.Append(text);
				}
				builder.Append(paragraphText.Substring(keptStart));
				paragraphText = builder.ToString();
			}
			return (removedRanges);
		}

		private const long MaxLineLengthForFakeIndex = 1048576;

		public long GetFakeIndexFromTextPosition(TextPosition position)
		{
			// A line number and offset are packed into one value, allowing up to 1048576
			// characters per line. For example, line 2, offset 5 gives 2097157.
			return (position.LogicalLineNumber * MaxLineLengthForFakeIndex + position.Offset);
		}

		public int GetRealIndexFromTextPosition(TextPosition position)
		{
			return (GetIndexFromTextPosition(lines, 0, position));
		}

		public TextPosition GetTextPositionFromFakeIndex(long index)
		{
			// This reverses the packing: 2097157 gives line 2, offset 5.
			return (new TextPosition((int)(index / MaxLineLengthForFakeIndex), (int)(index % MaxLineLengthForFakeIndex)));
		}

		public TextPosition GetTextPositionFromRealIndex(int index)
		{
			return (CalculateTextPositionAtDistance(StartOfDocumentPosition, index));
		}

		private int GetIndexFromTextPosition(List<string> lineArray, int startLineNum, TextPosition position)
		{
			int lineNum = position.LogicalLineNumber - startLineNum;
			int posIndex = position.Offset;
			for (int i = 0; i < lineNum; i++)
			{
				posIndex += lineArray[i].Length + 1; // plus 1 for newline
			}
			return (posIndex);
		}

		/// <summary>
		/// Make sure that the position is at a valid location.  The mouse may go past the end of a line, for example.  If
		/// the text is simple, do nothing.  If it is, do the pre- and post-rendering processes to figure out the real text
		/// to select from.  The complexity is the need to ignore md control characters while maintaining the correct "spot"
		/// in the line.  For example, it is not useful to select the "**" in "**foo**", yet careful construction of the logic
		/// has the caret "between" the 'f' and the '*' in "**foo**" with a text position obtained from the mouse.
		/// </summary>
		public TextPosition ValidateTextPosition(TextPosition position, DirectionPreference direction, bool isSystemTextHidden, bool isDeleting = false)
		{
			if (position == TextPosition.Undefined)
			{
				return (position);
			}

			// see if past the end of a line
			if (position.LogicalLineNumber < 0)
			{
				throw new Exception($"Invalid line number {position.LogicalLineNumber}");
			}

			if (position.LogicalLineNumber >= LineCount)
			{
				position = new TextPosition(LineCount - 1, lines[LineCount - 1].Length);
			}

			// make sure length is correct
			TextPosition proposed = CalculateTextPositionAtDistance(new TextPosition(position.LogicalLineNumber, 0), position.Offset);

			string lineText = GetLogicalLine(proposed.LogicalLineNumber);

			// the offset is legal.  See if it can be rendered - i.e. does not land between a format flag like *b* in **foobar**
			bool isCode = IsCode(position.LogicalLineNumber) || MarkdownParseUtilities.IsCode(lineText, "");

			if (!KezaPreferences.AllowCursorLeftOfTabs)
			{
				int tabCount = MarkdownParseUtilities.GetTabCount(lineText);
				// A cursor inside leading tabs moves to just after them. Moving left from there
				// goes to the end of the previous line.
				if (tabCount > proposed.Offset)
				{
					if (direction == DirectionPreference.Left && proposed.LogicalLineNumber > 0)
					{
						return (CalculateTextPositionAtDistance(new TextPosition(proposed.LogicalLineNumber, 0), -1));
					}
					return (new TextPosition(proposed.LogicalLineNumber, tabCount));
				}
			}

			if (isSystemTextHidden && IsMarkdown)
			{
				int paragraphPrefixLength = MarkdownParseUtilities.GetParagraphPrefixLength(lineText);
				// When system text is hidden, the cursor cannot enter the paragraph prefix. Moving
				// left goes to the previous line and is checked again.
				if (proposed.Offset <= paragraphPrefixLength)
				{
					if (direction == DirectionPreference.Left && proposed.LogicalLineNumber > 0)
					{
						proposed = new TextPosition(proposed.LogicalLineNumber - 1, GetLogicalLine(proposed.LogicalLineNumber - 1).Length);
						return ValidateTextPosition(proposed, DirectionPreference.Left, isSystemTextHidden, false);
					}
					proposed = new TextPosition(proposed.LogicalLineNumber, paragraphPrefixLength);
				}
				else
				{
					// or we could be inside a system text flagged area, like a URL
					var flags = GetToggleFormatFlags(proposed.LogicalLineNumber, lineText);
					int lastOnOffset = int.MaxValue;
					int lastOffOffset = int.MaxValue;
					foreach (ToggleFormatFlag flag in flags)
					{
						if (flag.flag == ToggleFormatFlagType.System)
						{
							if (flag.isTurningOn)
							{
								lastOnOffset = flag.position;
							}
							else
							{
								lastOffOffset = flag.position;
								// A cursor inside a hidden system span, such as a URL, moves to
								// the span's start when moving left or with no direction, and past
								// its end otherwise. Past the end of the line, it moves on to the
								// next line.
								if (lastOnOffset < proposed.Offset && lastOffOffset >= proposed.Offset)
								{
									proposed = new TextPosition(proposed.LogicalLineNumber, (direction == DirectionPreference.Left || direction == DirectionPreference.None) ? lastOnOffset : lastOffOffset + 1);
									if (proposed.Offset >= lineText.Length)
									{
										if (proposed.LogicalLineNumber < LineCount - 1)
										{
											proposed = new TextPosition(proposed.LogicalLineNumber + 1, 0);
											return ValidateTextPosition(proposed, DirectionPreference.Right, isSystemTextHidden, false);
										}
										else
										{
											proposed = new TextPosition(proposed.LogicalLineNumber, lastOnOffset);
										}
									}
								}
							}
						}
					}
				}
			}

			//
			// From here, we are only going to *potentially* adjust the position by 1
			// if the position invokes a MD char, but there is no plain text visible to indicate so.
			// e.g. the "**"'s in: 'regular text**more regular text**even more regular text'.
			// The 1 character is whatever char(s) reside between the text position we will use,
			// and the one the user suggests.
			//
			if (proposed.Offset == 0)
			{
				return (proposed);
			}

			int newOffset = -1;
			// check for indivisible entities like emoji
			SkiaTextHelper.Instance.FindAllEmoji(lineText, (index, length) =>
			{
				SetNewOffset(index, length, proposed.Offset, direction, out newOffset);
				if (newOffset != -1)
				{
					proposed = new TextPosition(proposed.LogicalLineNumber, newOffset);
				}
			});


			if (!isCode && IsMarkdown)
			{
				MarkdownParseUtilities.FindAllIndivisibleText(lineText, isDeleting, (index, length) =>
				{
					SetNewOffset(index, length, proposed.Offset, direction, out newOffset);
					if (newOffset != -1)
					{
						proposed = new TextPosition(proposed.LogicalLineNumber, newOffset);
					}
				});
			}

			return (proposed);
		}

		private List<ToggleFormatFlag> GetToggleFormatFlags(int logicalLineNumber, string lineText)
		{
			bool isCode = IsCode(logicalLineNumber);
			int blockquoteLevel = 0, blockquoteAndJustifyTextLength = 0;
			ParagraphType paragraphType = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(lineText, "", out _, out blockquoteLevel, out blockquoteAndJustifyTextLength, GetDefaultJustificationIgnoringTheme);
			return (MarkdownParseUtilities.FindToggleFormatFlags(lineText, paragraphType, blockquoteLevel, blockquoteAndJustifyTextLength, FormatTagInfos));
		}

		private void SetNewOffset(int startIndivisible, int length, int proposedOffset, DirectionPreference direction, out int newOffset)
		{
			newOffset = -1;
			int endIndivisible = startIndivisible + length;
			// Only positions strictly inside a run move. With no direction, the position goes to
			// the nearer edge, and a tie goes to the end.
			if (startIndivisible < proposedOffset && endIndivisible > proposedOffset)
			{
				// distance to the front
				bool preferDistToFront = (proposedOffset - startIndivisible) < (endIndivisible - proposedOffset);
				if (direction == DirectionPreference.Left || (direction == DirectionPreference.None && preferDistToFront))
				{
					newOffset = startIndivisible;
				}
				else
				{
					newOffset = endIndivisible;
				}
			}
		}

		public void StartGroupingActions(CursorState cursorState)
		{
			// The group is announced before it opens.
			Document_OnNewUndoActionAvailable(this, null);
			undoManager.StartGroupingActions(cursorState);
		}

		public void StopGroupingActions(CursorState cursorState)
		{
			undoManager.StopGroupingActions(cursorState);
		}

		internal void LineHeightChanged(int logicalLineNumber)
		{
			OnUpdateCacheLineModified?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineModified, logicalLineNumber, 1, false, true, ActionSource.Auto, null));
		}

		Dictionary<KezaImage, HashSet<TextPosition>> loadingImagePositions = new Dictionary<KezaImage, HashSet<TextPosition>>();
		internal void ImageLoaded(KezaImage image)
		{
			// The image must have been registered by TrackUnloadedImage. Otherwise the lookup
			// throws.
			foreach (TextPosition position in loadingImagePositions[image])
			{
				LineHeightChanged(position.LogicalLineNumber);
			}
			loadingImagePositions.Remove(image);
		}

		internal void TrackUnloadedImage(KezaImage image, TextPosition position)
		{
			if (!loadingImagePositions.ContainsKey(image))
			{
				loadingImagePositions[image] = new HashSet<TextPosition>();
			}
			loadingImagePositions[image].Add(position);
		}

		public ParagraphType GetParagraphType(TextPosition start, TextPosition end, out Justification justification)
		{
			// Find the growest common block type
			// goes GetParagraphLinesFromLogicalLine, and then if the previous ones are code, then this one might be continued code
			int lineNum = start.LogicalLineNumber;
			ParagraphType returnType = ParagraphType.Normal;
			bool haveLine = false;
			bool haveJustification = false;
			justification = Justification.Unknown;
			while (lineNum <= end.LogicalLineNumber)
			{
				// handle no selection
				if (IsCode(lineNum))
				{
					// this is a code block, keep searching - may find blockquote and unordered list and justification markers before find a code block
					ParagraphType type = ParagraphType.Code;
					justification = Justification.Default; // we can't get our justification type from the theme (it is code, so it is intentionally left=aligned)
					haveJustification = true;
					// Code mixed with other paragraph types gives Unknown.
					if (haveLine && type != returnType)
					{
						// they have similar but not identical types of lines (i.e. bulleted and normal)
						return (ParagraphType.Unknown);
					}
					returnType = type;
					haveLine = true;
					lineNum++;
					continue;
				}
				List<string> paragraphLines = GetParagraphLinesFromLogicalLine(lineNum, out int startLineNumber, false);
				string lineText = paragraphLines[0];
				lineNum = startLineNumber;

				if (lineText.Length > 0)
				{
					ParagraphType type = MarkdownParseUtilities.GetParagraphType(lineText, "", out Justification curJustification, out int _, out int _, GetDefaultJustificationIgnoringTheme);
					if (!haveJustification)
					{
						justification = curJustification;
					}
					else if (curJustification != justification)
					{
						justification = Justification.Unknown;
					}
					haveJustification = true;

					if (haveLine)
					{
						// they have similar but not identical types of lines (i.e. bulleted and normal)
						if (type != returnType)
						{
							if ((type == ParagraphType.BulletTodo || type == ParagraphType.BulletDone) &&
								(returnType == ParagraphType.BulletTodo || returnType == ParagraphType.BulletDone))
							{
								// todo and done means they may have just hit the toggle - default back to not done if they toggle twice
								returnType = ParagraphType.BulletTodo;
							}
							else
							{
								returnType = ParagraphType.Unknown;
							}
						}
					}
					else
					{
						returnType = type;
					}
					haveLine = true;
					haveJustification = true;
				}
				lineNum += paragraphLines.Count;
			}
			if (!haveJustification)
			{
				justification = Justification.Default;
			}
			return (returnType);
		}

		/// <summary>
		/// Set the type of paragraph of the line at logicalLineNumber
		/// This will change the prefix (###) of the line, so any stored TextPositions would need to be updated
		/// but this should be done later, once ValidateCaretLocation
		/// </summary>
		internal ParagraphType SetTopLevelStyle(ParagraphType newParagraphType, int logicalLineNumber, CursorState cursorState)
		{
			string paragraphText = GetParagraphLinesFromLogicalLine(logicalLineNumber, out int paragraphStartLine, false)[0];

			if (IsCode(paragraphStartLine))
			{
				// for code, the entire paragraph must have been selected
				return (ParagraphType.Code);
			}

			if (IsTable(paragraphStartLine))
			{
				// just change colums in the table
				string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(paragraphText, out int tableWhitespace);
				// The first and last entries of the split are outside the table's pipes, so only
				// the inner columns that the selection touches are restyled.
				for (int col = 1; col < (columns.Length - 1); col++)
				{
					// Column indexes are read again on each pass, because restyling a column
					// shifts the columns after it.
					int[] columnIndexArray = MarkdownParseUtilities.GetColumnIndexesFromTableLine(GetLogicalLine(paragraphStartLine));
					TextPosition columnStart = new TextPosition(paragraphStartLine, columnIndexArray[col - 1]);
					TextPosition columnEnd = new TextPosition(paragraphStartLine, columnIndexArray[col] - 1);
					if (columnStart <= cursorState.SelectionEnd && columnEnd >= cursorState.SelectionStart)
					{
						// applies to this column
						SetTopLevelStyle(newParagraphType, columnStart, columns[col], cursorState);
					}
				}
				return (ParagraphType.Normal);
			}

			TextPosition start = new TextPosition(paragraphStartLine, 0);
			return (SetTopLevelStyle(newParagraphType, start, paragraphText, cursorState));
		}

		private ParagraphType SetTopLevelStyle(ParagraphType newParagraphType, TextPosition startPosition, string lineText, CursorState cursorState)
		{
			ParagraphType originalParagraphType = MarkdownParseUtilities.GetParagraphType(lineText, "", out _, out int blockquoteLevel, out int blockquoteLength, GetDefaultJustificationIgnoringTheme);
			if (IsReadOnly || originalParagraphType == newParagraphType || (originalParagraphType == ParagraphType.BulletDone && newParagraphType == ParagraphType.BulletTodo))
			{
				// no change needed, or we have an automatic title, or we aren't changeable (i.e. code)
				return (originalParagraphType);
			}

			// skip past the blockquote levels and any tabs after them
			int addToBlockquoteLength = 0;
			// Tabs after the blockquote are kept, so nesting depth survives a style change.
			while (blockquoteLength + addToBlockquoteLength < lineText.Length && lineText[blockquoteLength + addToBlockquoteLength] == '\t')
			{
				addToBlockquoteLength++;
			}
			lineText = lineText.Substring(blockquoteLength + addToBlockquoteLength);
			TextPosition deletePosition = TextPosition.FromPosition(startPosition, blockquoteLength + addToBlockquoteLength);

			// Delete the existing paragraph prefix, if there is one.
			int lengthOfParagraphPrefix = MarkdownParseUtilities.GetParagraphPrefixLength(lineText);
			// The old prefix is deleted before the new one is inserted at the same position. Both
			// are separate undo actions inside any group the caller opened.
			DeleteText(deletePosition, lengthOfParagraphPrefix, cursorState);

			// Now insert the correct prefix (if any) in the location needed.
			string prefixText = MarkdownParseUtilities.GetParagraphTypePrefix(newParagraphType);
			if (prefixText.Length > 0)
			{
				InsertText(deletePosition, prefixText, cursorState);
			}

			// return the modified paragraph type.
			return (newParagraphType);
		}

		#endregion Text Modification

		#region Private Variables

		private class EventInfo
		{
			public readonly EventType EventType;
			public readonly int LineNum;
			public readonly int Count;
			public readonly bool IsTextModified;
			public readonly bool IsFinalInSeries;
			public readonly ActionSource ActionSource;
			public readonly CursorState CursorState;

			public EventInfo(EventType eventType, int lineNum, int count, bool isTextModified, bool isFinalInSeries, ActionSource actionSource, CursorState cursorState)
			{
				EventType = eventType;
				LineNum = lineNum;
				Count = count;
				IsTextModified = isTextModified;
				IsFinalInSeries = isFinalInSeries;
				ActionSource = actionSource;
				CursorState = cursorState;
			}
		};
		private enum EventType
		{
			LineModified,
			LineRefresh,
			LinesInserted,
			LinesRemoved
		}
		#endregion Private Variables
	}
}
