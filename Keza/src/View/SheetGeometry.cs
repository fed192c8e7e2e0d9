/*
 * Maps between document text positions and drawing coordinates on a sheet, in both directions. It
 * also lays out table columns and provides a small generation-based cache. SheetGeometry reads
 * line Y positions, wrapped text lines and table info from the sheet's ViewInfoCache, and measures
 * text through KezaSheet. GetPointFromTextPosition is the position-to-point path behind the
 * cursor, character and covering rects. GetTextPositionFromPoint is the reverse hit test, and both
 * rely on GetStartingXForTextLine for each wrapped line's left edge. TableInfo computes and caches
 * column widths and justifications on first use, and GetGroupWidth draws on those widths.
 * SimpleCache evicts entries by generation as inserts accumulate.
 */
namespace Keza.View
{
    using Keza.Model;
    using SkiaSharp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WelreLio.Sys.Logging;

    /// <summary>
    /// Keeps no geometry state besides the sheet reference. Every query reads the sheet's current
    /// document, view cache, scroll offsets, zoom and padding, so results follow whatever the sheet
    /// holds at call time.
    /// </summary>
    public class SheetGeometry
    {
        #region Constructors/Destructors

        /// <summary>
        /// Only the sheet is stored. Document and ViewInfoCache are fetched through it on every
        /// access, so a replaced cache or document is seen by the next call without rebuilding this
        /// object.
        /// </summary>
        public SheetGeometry(KezaSheet kezaSheet)
        {
            this.KezaSheet = kezaSheet;
        }

        #endregion Constructors/Destructors

        #region Private Properties

        private Document Document
        {
            get { return this.KezaSheet.Document; }
        }

        private ViewInfoCache ViewInfoCache
        {
            get { return this.KezaSheet.ViewInfoCache; }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Builds one rect per visual segment of the range, walking from the start position one
        /// wrapped line at a time. Each pass takes a zero-width rect at the current position and
        /// another at the end of that text line, or at endPosition if that comes first, then joins
        /// them. When boundingRect is not empty, the range is first clipped to the lines around the
        /// visible area. newlinePoints collects one point per line break inside the range.
        /// </summary>
        public List<SKRect> GetRectsToCoverTextRange(TextPosition startPosition, TextPosition endPosition, SKRect boundingRect, bool includeLineEndings, bool getNewlinePoints, out List<SKPoint> newlinePoints)
        {
            var result = new List<SKRect>();
            // newlinePoints is null unless requested, so every later Add is guarded by
            // getNewlinePoints.
            newlinePoints = getNewlinePoints ? new List<SKPoint>() : null;

            if (!boundingRect.IsEmpty)
            {
                //We have to go one out beyond where we want to start, because the button may be before the beginning of the line that somehow is on the screen.
                float lineMinY;
                int minLogicalLineNumberToUse = ViewInfoCache.GetLogicalLineNumberAtY(boundingRect.Top, out lineMinY, false) - 1;
                int maxLogicalLineNumberToUse = ViewInfoCache.GetLogicalLineNumberAtY(boundingRect.Bottom, out lineMinY, false) + 1;
                if (minLogicalLineNumberToUse > startPosition.LogicalLineNumber)
                {
                    startPosition = new TextPosition(minLogicalLineNumberToUse, 0);
                }

                if (maxLogicalLineNumberToUse < endPosition.LogicalLineNumber)
                {
                    endPosition = new TextPosition(maxLogicalLineNumberToUse, 0);
                }

                if (endPosition < startPosition)
                {
                    return result;
                }
            }

            TextPosition currentPosition = startPosition;
            // Exits only through the check near the bottom, once a segment's end reaches
            // endPosition. Otherwise each pass moves one position past the segment it just
            // covered.
            while (true)
            {
                bool isTable = this.Document.IsTable(currentPosition.LogicalLineNumber);

                //Give me the rect at the starting spot.
                SKRect firstRect = this.GetCoveringRectFromTextPosition(currentPosition, out TextLine firstLine);

                // The segment end is the earlier of the text line's end and endPosition, so the
                // last segment stops inside its line.
                TextPosition firstPositionOfNextLine;
                SKRect secondRect;
                TextLine secondLine;
                // At the very start of a table cell with more range to come, no end lookup is
                // done. secondRect is a full line-height box from the start point, so the cell's
                // leading padding is painted. firstPositionOfNextLine stays at currentPosition, so
                // the loop moves on by one position afterwards.
                if (isTable && currentPosition.Offset == 0 && currentPosition < endPosition)
                {
                    secondRect = new SKRect(firstRect.Left, firstRect.Top, firstRect.Right, firstRect.Top + this.ViewInfoCache.GetLineHeight(firstLine.StartPosition.LogicalLineNumber));
                    // firstRect has zero width, so this right edge lands at firstRect.Left plus
                    // twice the cell padding, minus one.
                    secondRect.Right += this.KezaSheet.TableCellPadding * 2 - 1;
                    secondLine = firstLine;
                    firstPositionOfNextLine = currentPosition;
                }
                else
                {
                    //Give me the rect at the end spot.
                    firstPositionOfNextLine = firstLine.EndPosition < endPosition ? firstLine.EndPosition : endPosition;
                    secondRect = this.GetCoveringRectFromTextPosition(firstPositionOfNextLine, out secondLine);
                }

                // The end position resolved to a different text line, for example the start of the
                // next table line. So the end is pulled back one position and measured on this
                // line, which makes the rect end after this line's last character. The advance at
                // the loop bottom then continues from that pulled-back position.
                if (secondLine != firstLine)
                {
                    //We hit the beginning of a table line, dive in and calc the rect for the character before this and put the dot on the right hand side.
                    currentPosition = firstPositionOfNextLine;
                    firstPositionOfNextLine = TextPosition.FromPosition(firstPositionOfNextLine, -1);
                    secondRect = this.GetCoveringRectFromTextPosition(firstPositionOfNextLine, out secondLine);

                    if (includeLineEndings)
                    {
                        // ZoomLevel is read as a percentage. At zoom 150 the added space is 1.5
                        // times LineEndingSpace, and at zoom 100 it is exactly LineEndingSpace.
                        secondRect.Right += KezaViewConstants.LineEndingSpace * this.KezaSheet.ZoomLevel / 100;
                    }
                }
                else if (firstLine.EndPosition < endPosition)
                {
                    // Reached when this text line ends before the range does, so a line break lies
                    // inside the range. Non-table lines always mark it. For table lines, the
                    // checks below decide whether a mark is drawn and whether the padding after
                    // the cell gets its own rect.
                    bool markToInclude = false;

                    if (isTable)
                    {
                        //We are in the larger than one line scenario.
                        if (firstPositionOfNextLine < currentPosition)
                        {
                            // In a table, an end that came out before currentPosition collapses
                            // the segment to its start point. A line-ending mark is drawn only if
                            // the range continues beyond that point.
                            firstPositionOfNextLine = currentPosition;
                            secondRect = firstRect;

                            if (endPosition > firstPositionOfNextLine)
                            {
                                markToInclude = true;
                            }
                        }

                        // When the segment stops exactly at the table line's end and the range
                        // goes on, an extra line-height rect is added. It covers the padding on
                        // both sides after the text: it starts at the unjustified start X plus the
                        // line's containing width and is twice TableCellPadding wide. Its Y uses
                        // GetLineY plus YOffset, the same base as GetPointFromTextPosition.
                        if (firstPositionOfNextLine == firstLine.EndPosition && firstPositionOfNextLine < endPosition)
                        {
                            //We hit the beginning of a table line, dive in and calc cell background for our little padding so we can draw a rect there as well.
                            float x = this.GetStartingXForTextLine(firstLine, false) + firstLine.ContainingWidth;
                            float y = this.ViewInfoCache.GetLineY(firstLine.StartPosition.LogicalLineNumber) + this.KezaSheet.YOffset;
                            var tableRect = new SKRect(x, y, x + this.KezaSheet.TableCellPadding * 2, y + this.ViewInfoCache.GetLineHeight(firstLine.StartPosition.LogicalLineNumber));
                            result.Add(tableRect);
                        }
                    }
                    else
                    {
                        markToInclude = true;
                    }

                    if (markToInclude)
                    {
                        if (getNewlinePoints)
                        {
                            // The point sits at the segment's right edge, at its vertical middle
                            // raised by half the bottom padding. With MidY 100 and PaddingBottom 6
                            // it lands at y 97. It is recorded before the line-ending widening
                            // below, so it stays at the text's edge.
                            newlinePoints.Add(new SKPoint(secondRect.Right, secondRect.MidY - firstLine.PaddingBottom / 2));
                        }

                        if (includeLineEndings)
                        {
                            // Widens by LineEndingNewline scaled by the zoom percentage, the same
                            // way as LineEndingSpace above.
                            secondRect.Right += KezaViewConstants.LineEndingNewline * this.KezaSheet.ZoomLevel / 100;
                        }
                    }
                }

                // Left comes from the start rect and right from the end rect. Top and bottom take
                // the outermost of both, so a segment whose ends sit in text of different heights
                // is covered fully.
                var coveringRect = new SKRect(firstRect.Left, Math.Min(firstRect.Top, secondRect.Top), secondRect.Right, Math.Max(firstRect.Bottom, secondRect.Bottom));
                result.Add(coveringRect);

                // Comparing before advancing means a range that ends in this segment adds no
                // further rect.
                if (firstPositionOfNextLine >= endPosition)
                {
                    break;
                }

                // The next segment starts one position after this segment's end. That skips the
                // line-break position, or steps past a cell start handled in the table branch.
                currentPosition = this.Document.CalculateTextPositionAtDistance(firstPositionOfNextLine, 1);
            }

            return result;
        }

        /// <summary>
        /// Returns a zero-width rect at the position's x that spans the whole text line it falls
        /// in, or SKRect.Empty when the lookup fails. Callers such as the range-covering method
        /// take its Left as a segment edge.
        /// </summary>
        public SKRect GetCoveringRectFromTextPosition(TextPosition position, out TextLine textLine)
        {
            var point = this.GetPointFromTextPosition(position, out var rowHeight, out var bottomMargin, out _, out var baselineOffset, out textLine);
            if (point.IsEmpty)
            {
                return SKRect.Empty;
            }

            // Undoes the baseline offset and bottom padding that GetPointFromTextPosition applied.
            // Take a line top of 100, a text line of height 20, PaddingBottom 4 and baselineOffset
            // 2. The point's Y is 100+16+2=118, so the rect runs from 118-2-20+4=100 to
            // 118-2+4=120, which is exactly the text line.
            return new SKRect(point.X, point.Y - baselineOffset - rowHeight + bottomMargin, point.X, point.Y - baselineOffset + bottomMargin);
        }

        /// <summary>
        /// Builds a caret centered on the position's x, CursorWidth wide. Its height follows the
        /// text size at the position rather than the row height, so the caret matches the
        /// neighboring text. It also returns the row height, bottom padding and text line found by
        /// the lookup.
        /// </summary>
        internal SKRect GetCursorRectFromTextPosition(TextPosition position, out float rowHeight, out float bottomMargin, out TextLine textLine)
        {
            var point = this.GetPointFromTextPosition(position, out rowHeight, out bottomMargin, out var heightAtPosition, out _, out textLine);
            if (point.IsEmpty)
            {
                return SKRect.Empty;
            }

            // CursorHeightFactor scales the text size, and CursorDistanceBelowBaseline is the
            // fraction of that scaled height that hangs below the baseline point.
            heightAtPosition *= KezaViewConstants.CursorHeightFactor;

            // For a scaled height of 20 and a fraction of 0.25, the rect runs from Y-15 to Y+5,
            // where Y is the baseline point's Y.
            var height = heightAtPosition * KezaViewConstants.CursorDistanceBelowBaseline;
            var x = point.X - KezaViewConstants.CursorWidth / 2f;
            var y = point.Y - heightAtPosition + height;
            var right = point.X + KezaViewConstants.CursorWidth / 2f;

            return new SKRect(x, y, right, point.Y + height);
        }

        /// <summary>
        /// Uses the same vertical extent as the caret, running horizontally from this position's x
        /// to the x of the next position. Two full point lookups are done per call.
        /// </summary>
        public SKRect GetCharacterRect(TextPosition position)
        {
            var point = this.GetPointFromTextPosition(position, out _, out _, out var heightAtPosition, out _, out var textLine);
            if (point.IsEmpty)
            {
                return SKRect.Empty;
            }

            // Only X is taken from the next position. Its own heights and text line are discarded.
            var nextPoint = this.GetPointFromTextPosition(TextPosition.FromPosition(position, 1), out _, out _, out _, out _, out _);

            heightAtPosition *= KezaViewConstants.CursorHeightFactor;

            var height = heightAtPosition * KezaViewConstants.CursorDistanceBelowBaseline;
            var y = point.Y - heightAtPosition + height;

            return new SKRect(point.X, y, nextPoint.X, point.Y + height);
        }

        /// <summary>
        /// Convenience overload for callers that need only the rect.
        /// </summary>
        public SKRect GetCursorRectFromTextPosition(TextPosition position)
        {
            return this.GetCursorRectFromTextPosition(position, out _, out _, out _);
        }

        /// <summary>
        /// Core position-to-point lookup. It walks the logical line's groups, which GetGroupAt
        /// treats as table cells. Within each group it walks the wrapped text lines, and within
        /// each line the sequences, spending the position's offset sequence by sequence until it
        /// lands inside one, then measures up to that offset. X is the justified line start plus
        /// the measured widths. Y is the logical line's top plus the heights of the lines so far,
        /// minus this line's bottom padding, plus its baseline offset. On failure it logs and
        /// returns SKPoint.Empty.
        /// </summary>
        public SKPoint GetPointFromTextPosition(TextPosition position, out float rowHeight, out float bottomMargin, out float heightAtPosition, out float baselineOffset, out TextLine textLine)
        {
            // Without a view cache there is no layout, so every out value is zeroed and
            // SKPoint.Empty signals failure. All callers test IsEmpty.
            if (this.ViewInfoCache == null)
            {
                rowHeight = 0;
                bottomMargin = 0;
                heightAtPosition = 0;
                baselineOffset = 0;
                textLine = null;
                return SKPoint.Empty;
            }

            // Each group starts from this same top, since groups sit side by side. That is why
            // heightSoFar resets per group.
            float y = this.ViewInfoCache.GetLineY(position.LogicalLineNumber) + this.KezaSheet.YOffset;
            baselineOffset = 0;

            var textLineGroups = this.ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);

            // Remaining characters to pass over across all sequences, lines and groups of the
            // logical line.
            int findOffset = position.Offset;

            for (int groupCounter = 0; groupCounter < textLineGroups.Count; groupCounter++)
            {
                var textLineGroup = textLineGroups[groupCounter];
                float heightSoFar = 0;
                int textLineCount = 0;
                heightAtPosition = 0;
                float lastHeight = 0;
                foreach (var line in textLineGroup)
                {
                    // Measurement starts at the justified start of each wrapped line, including
                    // margin and justification shift.
                    var x = this.GetStartingXForTextLine(line, true);

                    var height = line.GetHeight(this.Document);
                    heightSoFar += height;

                    // Overwritten per line, so the value returned is the one for the line where
                    // the position is found.
                    baselineOffset = line.GetBaselineOffset(this.KezaSheet.LineSpacing);

                    var sequenceCount = line.SequenceCount;
                    int sequenceCounter = 0;
                    // On the last wrapped line of a group, an offset equal to a sequence's length
                    // stops at that sequence's end. On earlier lines it passes on, so a position
                    // at a wrap boundary is drawn at the start of the next line instead of the end
                    // of this one.
                    bool mightBeLastTextLine = textLineCount == textLineGroup.Count - 1;
                    var sequences = line.GetTextSequences().ToList();
                    foreach (var sequence in sequences)
                    {
                        bool isLastSequence = sequenceCounter == sequenceCount - 1;
                        var textLength = sequence.Text.Length;

                        // Remembers the text size of the latest non-empty sequence, as a fallback
                        // height when the match comes later on an empty sequence.
                        if (textLength != 0)
                        {
                            heightAtPosition = sequence.TextSize;
                        }

                        // Empty sequences use up no offset. They match only when they are the last
                        // sequence of the group's last line and their Position equals the
                        // requested position exactly, as with an empty cell or line.
                        if (textLength == 0)
                        {
                            if (mightBeLastTextLine && isLastSequence && sequence.Position == position)
                            {
                                heightSoFar -= line.PaddingBottom;
                                rowHeight = height;
                                bottomMargin = line.PaddingBottom;
                                heightAtPosition = sequence.TextSize;
                                textLine = line;
                                return new SKPoint(x, y + heightSoFar + baselineOffset);
                            }
                        }
                        else if ((textLength < findOffset) || ((textLength == findOffset) && !mightBeLastTextLine))
                        {
                            // The position lies beyond this sequence, so its length is taken from
                            // the offset and its full width is added to x.
                            findOffset -= textLength;
                            x += this.KezaSheet.MeasureText(sequence, line, -1);
                        }
                        else
                        {
                            // The position falls inside or at the end of this sequence, so only
                            // the characters up to findOffset are measured.
                            x += this.KezaSheet.MeasureText(sequence, line, findOffset);

                            // Stops above the bottom padding, so the baseline point belongs to the
                            // text and not to the gap beneath it.
                            heightSoFar -= line.PaddingBottom;
                            rowHeight = height;
                            bottomMargin = line.PaddingBottom;

                            // At the start of a system sequence, the caret takes the previous
                            // sequence's size when there is one. At the end of a system sequence,
                            // it takes the size of the next sequence that has text. Either way it
                            // matches the neighboring text rather than the system text.
                            if (findOffset == 0)
                            {
                                if (sequence.IsSystem && lastHeight > 0)
                                {
                                    heightAtPosition = lastHeight;
                                }
                                else
                                {
                                    heightAtPosition = sequence.TextSize;
                                }
                            }
                            else if (findOffset == textLength)
                            {
                                if (!sequence.IsSystem)
                                {
                                    heightAtPosition = sequence.TextSize;
                                }
                                else
                                {
                                    heightAtPosition = sequence.TextSize;
                                    // Looks ahead only within this line. If no later sequence has
                                    // text, the system sequence's own size stays.
                                    for (int futureSequenceToCheck = sequenceCounter + 1; futureSequenceToCheck < sequenceCount; futureSequenceToCheck++)
                                    {
                                        if (sequences[futureSequenceToCheck].Text.Length > 0)
                                        {
                                            heightAtPosition = sequences[futureSequenceToCheck].TextSize;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                heightAtPosition = sequence.TextSize;
                            }

                            textLine = line;
                            return new SKPoint(x, y + heightSoFar + baselineOffset);
                        }

                        sequenceCounter++;

                        // lastHeight is reset per group, not per line, so the
                        // start-of-system-sequence rule can borrow a size from the previous
                        // wrapped line.
                        lastHeight = heightAtPosition;
                    }

                    textLineCount++;
                }

                // One offset is used up between consecutive groups. If group 0 holds 5 characters,
                // offset 5 is the end of group 0 (the last-line rule keeps it there) and offset 6
                // is the start of group 1.
                findOffset--;
            }

            // Reached when the offset runs past every group. rowHeight and textLine are reset, but
            // baselineOffset keeps its last value.
            logger.Warn(LogMessage.Create($"Unable to calculate point from position {position}"));
            rowHeight = 0;
            bottomMargin = 0;
            heightAtPosition = 0;
            textLine = null;
            return SKPoint.Empty;
        }

        /// <summary>
        /// Gets a TextPosition from a point controller coordinates.
        /// </summary>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        /// <returns>textPosition.</returns>
        public TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition)
        {
            // Discards the sequence, before and over outputs of the full hit test. When
            // validatePosition is true, the result goes through Document.ValidateTextPosition with
            // the sheet's HideSystemText setting.
            return this.GetTextPositionFromPoint(new SKPoint(x, y), validatePosition, out _, out _, out _);
        }

        /// <summary>
        /// Gets the left sidemost starting X for a given TextLine based on its Justification, Table Column Width, etc.
        /// </summary>
        /// <param name="textLine">textLine</param>
        /// <returns>startX</returns>
        public float GetStartingXForTextLine(TextLine textLine, bool includeTextLineMarginAndJustification)
        {
            // For a non-table line this is the full available width. For a table line it is the
            // column width, which already includes padding on both sides.
            var groupWidth = this.GetGroupWidth(textLine.StartPosition.LogicalLineNumber, textLine.GroupNumber, false);
            int firstGroupWidth = 0;
            // firstGroupWidth holds the width of group 0, the row-label column. In a table it
            // is subtracted again, so group 0 sits to the left of MarginLeft.
            if (textLine.GroupNumber == 0)
            {
                firstGroupWidth = groupWidth;
            }

            // Adds up the widths of the groups to the left. With table columns 40, 100 and 80, a
            // line in group 2 gets previousGroupsWidth 140 and firstGroupWidth 40. The table
            // adjustment below then gives MarginLeft + 100 + padding, and group 1 starts at
            // MarginLeft + padding.
            int previousGroupsWidth = 0;
            for (int groupCounter = 0; groupCounter < textLine.GroupNumber; groupCounter++)
            {
                var widthForPreviousGroup = this.GetGroupWidth(textLine.StartPosition.LogicalLineNumber, groupCounter, false);
                previousGroupsWidth += widthForPreviousGroup;

                if (groupCounter == 0)
                {
                    firstGroupWidth = widthForPreviousGroup;
                }
            }

            float x = this.KezaSheet.MarginLeft + previousGroupsWidth;

            // The text line's own left margin applies only to the justified form. The bare form is
            // the cell or margin origin that hit testing uses for cell edges.
            if (includeTextLineMarginAndJustification)
            {
                x += textLine.LeftMargin;
            }

            var justification = textLine.Justification;
            if (this.Document.IsTable(textLine.StartPosition.LogicalLineNumber))
            {
                // Group 0 of a table always aligns right, whatever its own justification says.
                if (textLine.GroupNumber == 0)
                {
                    justification = Justification.Right;
                }

                x += this.KezaSheet.TableCellPadding - firstGroupWidth;

                // The justification shift below works within the cell's content width, excluding
                // padding on both sides.
                groupWidth -= this.KezaSheet.TableCellPadding * 2;

                // The whole table shifts by the justification of column 0, taken from the table's
                // first line. Only the widths of columns 1 through Columns-2 count. With
                // AvailableWidth 600 and those columns summing to 400, a right-justified table
                // shifts by 200 and a centered one by 100.
                var tableInfo = this.ViewInfoCache.GetTableInfo(textLine.StartPosition.LogicalLineNumber);
                var tableJustification = tableInfo.Justification;
                if (tableJustification != Justification.Left)
                {
                    float totalValuesColumns = 0;

                    for (int groupCounter = 1; groupCounter < tableInfo.Columns - 1; groupCounter++)
                    {
                        totalValuesColumns += this.GetGroupWidth(textLine.StartPosition.LogicalLineNumber, groupCounter, false);
                    }

                    if (tableJustification == Justification.Right)
                    {
                        x += this.KezaSheet.AvailableWidth - totalValuesColumns;
                    }
                    else if (tableJustification == Justification.Center)
                    {
                        x += (this.KezaSheet.AvailableWidth - totalValuesColumns) / 2f;
                    }
                }
            }

            // Default is resolved to the user preference only after the table override. A
            // right-forced group 0 is therefore never replaced.
            if (justification == Justification.Default)
            {
                justification = KezaPreferences.DefaultJustification;
            }

            // Measures the whole line, with a trailing space on the last sequence measured one
            // character short so it does not push right or centered text off the edge. Take a
            // group width of 300, a text width of 100 and no hanging amount: right justification
            // adds 200 and centering adds 100. HangingAmount widens the right case and narrows the
            // text measured for centering.
            if (includeTextLineMarginAndJustification && justification != Justification.Left)
            {
                float measureText = 0f;
                var list = textLine.GetTextSequences().ToList();
                for (int counter = 0; counter < list.Count; counter++)
                {
                    var sequence = list[counter];
                    if (counter == list.Count - 1 && sequence.Text.EndsWith(" ", StringComparison.OrdinalIgnoreCase))
                    {
                        measureText += this.KezaSheet.MeasureText(sequence, textLine, sequence.Text.Length - 1);
                    }
                    else
                    {
                        measureText += this.KezaSheet.MeasureText(sequence, textLine, -1);
                    }
                }

                if (justification == Justification.Right)
                {
                    x += groupWidth + textLine.HangingAmount - measureText;
                }
                else if (justification == Justification.Center)
                {
                    x += groupWidth / 2 - (measureText - textLine.HangingAmount) / 2f;
                }
            }

            return x;
        }

        #endregion Public Methods

        #region Internal Methods

        internal TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition, out TextSequence sequenceClosestToPoint, out bool isBefore, out bool isDirectlyOverSequence)
        {
            return this.GetTextPositionFromPoint(new SKPoint(x, y), validatePosition, out sequenceClosestToPoint, out isBefore, out isDirectlyOverSequence);
        }

        /// <summary>
        /// Non-table lines report AvailableWidth for any group number. Table lines report the
        /// stored column width, which includes padding on both sides. removeSidePadding subtracts
        /// that padding to give the content width.
        /// </summary>
        internal int GetGroupWidth(int logicalLineNumber, int groupNum, bool removeSidePadding)
        {
            var tableInfo = this.ViewInfoCache.GetTableInfo(logicalLineNumber);

            int widthToUse = this.KezaSheet.AvailableWidth;

            if (tableInfo != null)
            {
                widthToUse = tableInfo.GetColumnWidth(groupNum) - (removeSidePadding ? (this.KezaSheet.TableCellPadding * 2) : 0);
            }

            return widthToUse;
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Finds which table column an x falls in, where x has already had the scroll offset
        /// removed. Widths are added one by one, starting from the unjustified start of group 0's
        /// first line. If group 0 starts at 10 with widths 40, 100 and 80, x 60 gives group 1
        /// because the running total reaches 150. An x past the last column gives the last group.
        /// Non-table lines, and lines with no groups, give 0.
        /// </summary>
        private int GetGroupAt(float x, int logicalLineNumber, List<AutoDisposingList<TextLine>> textLineGroups)
        {
            if (!this.Document.IsTable(logicalLineNumber))
            {
                return 0;
            }

            int groupCount = this.KezaSheet.GetGroupsOnLine(logicalLineNumber);
            if (groupCount <= 0)
            {
                logger.Debug(LogMessage.Create($"groupCount {groupCount} at line {logicalLineNumber}"));
                return 0;
            }

            float totalWidth = this.GetStartingXForTextLine(textLineGroups[0][0], false);
            for (int groupCounter = 0; groupCounter < groupCount; groupCounter++)
            {
                totalWidth += this.GetGroupWidth(logicalLineNumber, groupCounter, false);
                if (totalWidth > x)
                {
                    return groupCounter;
                }
            }

            return groupCount - 1;
        }

        /// <summary>
        /// Reverse of GetPointFromTextPosition. It removes scroll offsets, finds the logical line
        /// at Y, picks the group from X, then the wrapped line from the remaining height, then the
        /// sequence and character from X. The out values report the nearest sequence, whether the
        /// point is before the chosen character, and whether it is over text rather than to its
        /// left.
        /// </summary>
        private TextPosition GetTextPositionFromPoint(SKPoint point, bool validatePosition, out TextSequence sequenceClosestToPoint, out bool isBefore, out bool isDirectlyOverSequence)
        {
            // An empty document or a missing view cache always resolves to the document start,
            // with no sequence.
            if (this.Document.IsEmpty || this.ViewInfoCache == null)
            {
                sequenceClosestToPoint = null;
                isBefore = false;
                isDirectlyOverSequence = false;
                return this.Document.StartOfDocumentPosition;
            }

            point.X -= this.KezaSheet.XOffset;
            point.Y -= this.KezaSheet.YOffset;

            isDirectlyOverSequence = false;

            // The value from the lookup is negated into findOffset. It is then treated as a
            // vertical distance into the logical line: each wrapped line's height is subtracted
            // until it fits.
            int logicalLineNumber = this.ViewInfoCache.GetLogicalLineNumberAtY(point.Y, out var offset, false);

            float findOffset = -offset;

            var textLineGroups = this.ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);

            bool isTable = Document.IsTable(logicalLineNumber);

            // More groups may be reported than were laid out. The index is then clamped to the
            // last group and a warning is logged.
            var targetGroup = this.GetGroupAt(point.X, logicalLineNumber, textLineGroups);
            if (textLineGroups.Count <= targetGroup)
            {
                logger.Warn(LogMessage.Create("Invalid targetGroup."));
                targetGroup = textLineGroups.Count - 1;
            }

            var textLineGroup = textLineGroups[targetGroup];
            var textLineCounter = 0;

            for (var textLineGroupCounter = 0; textLineGroupCounter < textLineGroup.Count; textLineGroupCounter++)
            {
                var textLine = textLineGroup[textLineGroupCounter];
                float startX = this.GetStartingXForTextLine(textLine, false);
                float startXJustified = this.GetStartingXForTextLine(textLine, true);
                float height = textLine.GetHeight(this.Document);
                // Below this wrapped line: earlier lines in the group are skipped by their height.
                // Past the last line of a non-table group, the result is the document's end. The
                // reported sequence comes from the last line of the last group unless this line
                // already ends the document. In a table, the last line is treated as hit.
                if (findOffset > height)
                {
                    if (textLineGroupCounter < textLineGroup.Count - 1)
                    {
                        findOffset -= height;

                        textLineCounter++;

                        continue;
                    }
                    else if (!isTable)
                    {
                        TextLine finalTextLine;
                        if (this.Document.EndOfDocumentPosition != textLine.EndPosition)
                        {
                            var lastGroup = textLineGroups[textLineGroups.Count - 1];
                            finalTextLine = lastGroup[lastGroup.Count - 1];
                        }
                        else
                        {
                            finalTextLine = textLine;
                        }

                        sequenceClosestToPoint = finalTextLine.GetTextSequences().Last();
                        isBefore = false;

                        return this.Document.EndOfDocumentPosition;
                    }
                }
                else if (findOffset < 0)
                {
                    // Above the first wrapped line, the result is the document's start, with the
                    // first sequence and isBefore set.
                    sequenceClosestToPoint = textLine.GetTextSequences().ElementAt(0);
                    isBefore = true;
                    return this.Document.StartOfDocumentPosition;
                }

                var textSequences = textLine.GetTextSequences();

                // In a table, a click left of the hit cell's padded start gives offset 0 of the
                // logical line.
                if (isTable && (point.X < startX - this.KezaSheet.TableCellPadding))
                {
                    sequenceClosestToPoint = textSequences.ElementAt(0);
                    isBefore = true;
                    return new TextPosition(logicalLineNumber, 0);
                }

                //The last one is the default.
                TextSequence lastSequence = null;

                int textSequenceCounter = 0;

                // Steps right across the sequences from the justified start until one's right edge
                // passes the point. The character closest to the point within that sequence is the
                // answer.
                foreach (var textSequence in textSequences)
                {
                    bool isLastSequenceOnLine = textSequenceCounter == textLine.SequenceCount - 1;

                    float measureText = this.KezaSheet.MeasureText(textSequence, textLine, -1);
                    if ((startXJustified + measureText) > point.X)
                    {
                        //We found where they wanted to be.
                        var characterOffset = this.KezaSheet.FindCharacterClosest(textSequence, textLine, point.X - startXJustified, out isBefore);

                        // On the last sequence of the line, an offset equal to the sequence's full
                        // length is pulled back by one. For a final sequence "abc " hit past its
                        // middle, offset 4 becomes 3, so the result stays on this wrapped line.
                        if (isLastSequenceOnLine && (characterOffset > 0) && (characterOffset == textSequence.Text.Length))
                        {
                            //It means it was clearly too far, so pull it back by one.
                            characterOffset--;
                        }

                        sequenceClosestToPoint = textSequence;
                        var position = TextPosition.FromPosition(textSequence.Position, characterOffset);

                        if (validatePosition)
                        {
                            position = this.Document.ValidateTextPosition(position, DirectionPreference.None, this.KezaSheet.HideSystemText, false);
                        }
                        // startXJustified is now this sequence's left edge. A point in the indent
                        // or justification gap before it reports false.
                        isDirectlyOverSequence = startXJustified < point.X;

                        return position;
                    }

                    startXJustified += measureText;

                    lastSequence = textSequence;
                    textSequenceCounter++;
                }

                // The point is right of all text on this line. The result is the end of the last
                // sequence, minus one unless this is the group's last wrapped line. This matches
                // the wrap-boundary rule of GetPointFromTextPosition.
                sequenceClosestToPoint = lastSequence;
                isBefore = false;

                return TextPosition.FromPosition(lastSequence.Position, (lastSequence.Text.Length - ((textLineCounter == textLineGroup.Count - 1) ? 0 : 1)));
            }

            sequenceClosestToPoint = null;
            isBefore = (logicalLineNumber == 0) && (findOffset <= 0);
            return new TextPosition(logicalLineNumber, isBefore ? 0 : this.Document.GetLogicalLine(logicalLineNumber, false).Length);
        }
        #endregion Private Methods

        #region Fields

        /// <summary>
        /// The single source of document, layout cache, offsets, zoom and measuring for every
        /// method here.
        /// </summary>
        private KezaSheet KezaSheet;

        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.SheetGeometry");

        #endregion Fields
    }

    /// <summary>
    /// A size-bounded cache that keeps each value together with the generation in which it was last
    /// set or read. Every generationSize calls to Set move the current generation forward, wrapping
    /// at numGenerations. Entries stamped with the oldest generation are then removed and disposed.
    /// With three generations, an entry stamped in generation 0 survives generation 1 and is
    /// dropped when generation 2 begins.
    /// </summary>
    public class SimpleCache<TKey, TValue>
    {
        #region Fields

        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.SimpleCache");

        #endregion Fields


        #region Constructors/Destructors

        /// <summary>
        /// Both maps begin empty at generation 0. The sizes are not checked here; their effect on
        /// eviction is shown in GenerationCrossed.
        /// </summary>
        public SimpleCache(int generationSize, int numGenerations)
        {
            this.dictionary = new System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue>();
            this.generationLookup = new System.Collections.Concurrent.ConcurrentDictionary<TKey, int>();
            this.generationSize = generationSize;
            this.numGenerations = numGenerations;
        }

        #endregion Constructors/Destructors

        #region Public Methods

        /// <summary>
        /// Returns a snapshot of the keys, so callers may Remove or Move while iterating it.
        /// </summary>
        public List<TKey> GetKeysList()
        {
            return new List<TKey>(dictionary.Keys);
        }

        /// <summary>
        /// Re-keys the value and its generation stamp without disposing anything and without
        /// counting as an insert. An existing entry under the destination key is overwritten.
        /// </summary>
        public void Move(TKey from, TKey to)
        {
            if (this.dictionary.TryRemove(from, out var value))
            {
                this.dictionary[to] = value;
            }

            if (this.generationLookup.TryRemove(from, out var fromValue))
            {
                this.generationLookup[to] = fromValue;
            }
        }

        /// <summary>
        /// Reading refreshes the entry's stamp to the current generation, so entries in use avoid
        /// eviction. The dictionary indexer throws for a missing key, so ContainsKey comes first.
        /// </summary>
        public TValue Get(TKey key)
        {
            this.generationLookup[key] = this.currentGeneration;
            return this.dictionary[key];
        }

        public bool ContainsKey(TKey key)
        {
            return this.dictionary.ContainsKey(key);
        }

        /// <summary>
        /// Overwriting a key counts as an insert toward generationSize, and the replaced value is
        /// not disposed here.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            this.dictionary[key] = value;
            this.generationLookup[key] = this.currentGeneration;
            this.currentGenerationInsertCount++;

            if (this.currentGenerationInsertCount >= this.generationSize)
            {
                this.GenerationCrossed();
            }
        }

        #endregion Public Methods

        /// <summary>
        /// Disposes the value if it is IDisposable, because the cache owns what it holds.
        /// </summary>
        internal void Remove(TKey key)
        {
            this.dictionary.TryRemove(key, out var value);

            if (value is IDisposable disposable)
            {
                disposable.Dispose();
            }

            this.generationLookup.TryRemove(key, out var _);
        }

        /// <summary>
        /// Disposes every disposable value, then resets both counters, so the cache behaves as
        /// newly built.
        /// </summary>
        public void Clear()
        {
            foreach (var entry in dictionary)
            {
                if (entry.Value is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }

            this.dictionary.Clear();
            this.generationLookup.Clear();
            this.currentGeneration = 0;
            this.currentGenerationInsertCount = 0;
        }

        #region Private Methods

        /// <summary>
        /// generationToClear is the one after the new current generation, wrapping at
        /// numGenerations, which makes it the oldest. With two generations that is the generation
        /// just ended, so every entry is dropped. With one generation, the current generation
        /// itself is cleared.
        /// </summary>
        private void GenerationCrossed()
        {
            this.currentGeneration++;
            this.currentGenerationInsertCount = 0;

            if (this.currentGeneration == this.numGenerations)
            {
                this.currentGeneration = 0;
            }

            var generationToClear = this.currentGeneration + 1;

            if (generationToClear == this.numGenerations)
            {
                generationToClear = 0;
            }

            // Matching keys are gathered first and removed afterwards, so Remove never runs while
            // generationLookup is being enumerated.
            var keysToRemove = new List<TKey>();

            foreach (var key in this.generationLookup.Keys)
            {
                if (this.generationLookup[key] == generationToClear)
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                this.Remove(key);
            }
        }

        #endregion Private Methods

        #region Fields

        private System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> dictionary;
        private System.Collections.Concurrent.ConcurrentDictionary<TKey, int> generationLookup;
        private readonly int numGenerations;
        private readonly int generationSize;

        private int currentGeneration;
        private int currentGenerationInsertCount;

        #endregion Fields
    }


    /// <summary>
    /// Layout facts for one table spanning logical lines StartLine to EndLine inclusive, with a
    /// column count. Column widths and justifications are worked out on first request and then
    /// reused. The == operator compares tables by these values rather than by reference.
    /// </summary>
    public class TableInfo
    {
        #region Fields

        /// <summary>
        /// Public and mutable. A changed line range or column count does not clear the widths or
        /// justifications already computed.
        /// </summary>
        public int StartLine;
        public int EndLine;
        public int Columns;

        #endregion Fields

        #region Constructors/Destructors

        /// <summary>
        /// A null KezaSheet is allowed, but width computation then throws.
        /// </summary>
        public TableInfo(int startLine, int endLine, int columns, Document document, KezaSheet kezaSheet)
        {
            this.StartLine = startLine;
            this.EndLine = endLine;
            this.Columns = columns;
            this.Document = document;
            this.KezaSheet = kezaSheet;
        }

        #endregion Constructors/Destructors

        #region Internal Methods

        /// <summary>
        /// Computes all widths on first use. A groupNum outside 0 to Columns-1 throws an index
        /// exception.
        /// </summary>
        internal int GetColumnWidth(int groupNum)
        {
            if (this.ColumnWidths == null)
            {
                this.CalculateColumnWidths();
            }

            return this.ColumnWidths[groupNum];
        }

        /// <summary>
        /// Computed on first use from the table's first line. A groupNum outside the column range
        /// throws.
        /// </summary>
        internal Justification GetColumnJustification(int groupNum)
        {
            if (this.Justifications == null)
            {
                this.CalculateJustifications();
            }

            return this.Justifications[groupNum];
        }

        #endregion Internal Methods

        #region Public Properties

        /// <summary>
        /// Column 0's justification stands for the whole table, which GetStartingXForTextLine uses
        /// to shift the table.
        /// </summary>
        public Justification Justification
        {
            get { return this.GetColumnJustification(0); }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Parses StartLine into cells and reads each cell's justification. Columns beyond the
        /// cells found on that line get Default.
        /// </summary>
        private void CalculateJustifications()
        {
            this.Justifications = new Justification[this.Columns];

            var columns = MarkdownParseUtilities.GetColumnsFromTableLine(this.Document.GetLogicalLine(this.StartLine, false), out _);

            for (int counter = 0; counter < this.Columns; counter++)
            {
                if (columns.Length > counter)
                {
                    this.Justifications[counter] = MarkdownParseUtilities.GetJustification(columns[counter], out _);
                }
                else
                {
                    this.Justifications[counter] = Justification.Default;
                }
            }
        }

        /// <summary>
        /// For each column and every table line, the cell text is laid out at the full available
        /// width. Each wrapped line is measured with its paragraph indents, counted in
        /// NormalTextSize units, plus one. The widest result, but no less than the minimum width,
        /// becomes the column's natural width. The natural widths are then fitted to the available
        /// width, and cell padding is added to each.
        /// </summary>
        private void CalculateColumnWidths()
        {
            if (this.KezaSheet == null)
            {
                throw new Exception("TableInfo with a null KezaSheet cannot be used to get width information.");
            }

            this.ColumnWidths = new int[this.Columns];
            var columnWidths = new int[this.Columns];
            int totalWidths = 0;

            for (int column = 0; column < this.Columns; column++)
            {
                for (int line = this.StartLine; line <= this.EndLine; line++)
                {
                    var columns = MarkdownParseUtilities.GetColumnsFromTableLine(this.Document.GetLogicalLine(line, false), out _);

                    string cellText;
                    if (columns.Length > column)
                    {
                        cellText = columns[column];
                    }
                    else
                    {
                        cellText = "";
                    }

                    // Inner columns have a scaled minimum width. The first and last columns have
                    // none, so they can shrink to their text.
                    float minWidth = this.KezaSheet.Scale * KezaViewConstants.MinTableCellWidth;
                    if (column == 0 || column == this.Columns - 1)
                    {
                        minWidth = 0;
                    }

                    // Indents come from parsing the cell as a paragraph, using the organizer's
                    // justification lookup.
                    var ptype = MarkdownParseUtilities.GetParagraphType(cellText, "", out var justification, out var tabCount, out _, this.KezaSheet.KezaWrapperView.KezaOrganizer.GetJustification);
                    MarkdownParseUtilities.GetIndents(ptype, MarkdownParseUtilities.GetTabCount(cellText), tabCount, true, out var firstLineIndent, out var otherLineIndent, out var rightIndent);

                    var textLines = this.KezaSheet.GetTextLines(cellText, "", "", this.KezaSheet.AvailableWidth, this.StartLine, 0, column, Justification.Default, this.KezaSheet.DisableWordWrap);

                    bool firstLine = true;
                    foreach (var textLine in textLines)
                    {
                        float widthToUse = 0f;

                        if (firstLine)
                        {
                            firstLine = false;
                            widthToUse += firstLineIndent * this.KezaSheet.NormalTextSize;
                        }
                        else
                        {
                            widthToUse += otherLineIndent * this.KezaSheet.NormalTextSize;
                        }

                        widthToUse += rightIndent * this.KezaSheet.NormalTextSize;

                        // Keeps the widest wrapped line over the minimum. The extra 1f keeps
                        // truncation to int from clipping the measured text.
                        minWidth = Math.Max(this.KezaSheet.MeasureTextForCalculatingColumnWidth(textLine, this.Columns) + widthToUse + 1f, minWidth);
                    }

                    columnWidths[column] = (int)Math.Max(columnWidths[column], minWidth);
                }

                totalWidths += columnWidths[column];
            }

            // Space left for text after padding on both sides of every column.
            int availableWidth = this.KezaSheet.AvailableWidth - (this.Columns * 2 * this.KezaSheet.TableCellPadding);

            // Everything fits, so each column gets its natural width plus padding on both sides.
            if (totalWidths <= availableWidth)
            {
                for (int column = 0; column < this.Columns; column++)
                {
                    this.ColumnWidths[column] = columnWidths[column] + (2 * this.KezaSheet.TableCellPadding);
                }
            }
            else
            {
                //Make sure the any minimum sizes don't get squeezed when there is more text in other columns.
                int minColumnWidth = totalWidths / this.Columns / 2;
                // First every column is raised to at least half the average natural width. Then
                // all widths are scaled down to fit. Take natural widths 50, 400 and 30, 300
                // available and padding 5: the floor is 480/3/2=80, the widths become 80, 400 and
                // 80 for a total of 560, and the factor is 300/560.
                totalWidths = 0;
                for (int column = 0; column < this.Columns; column++)
                {
                    columnWidths[column] = Math.Max(columnWidths[column], minColumnWidth);
                    totalWidths += columnWidths[column];
                }

                float factor = availableWidth / (float)totalWidths;
                for (int column = 0; column < this.Columns; column++)
                {
                    // Continuing the example, the results truncate to 52, 224 and 52, so the
                    // narrow columns keep readable space.
                    this.ColumnWidths[column] = (int)((columnWidths[column] * factor) + (2 * this.KezaSheet.TableCellPadding));
                }
            }
        }

        #endregion Private Methods

        #region Fields

        private Document Document;
        private KezaSheet KezaSheet;

        private int[] ColumnWidths;
        private Justification[] Justifications;

        #endregion Fields

        #region Internal Methods

        internal bool IsOddRow(int logicalLineNumber)
        {
            return ((logicalLineNumber - this.StartLine) % 2) != 0;
        }

        /// <summary>
        /// The first line is the header. After it, rows alternate starting with odd, which gives
        /// alternating row shading.
        /// </summary>
        internal TableCellType GetTableCellType(int logicalLineNumber)
        {
            if (logicalLineNumber == this.StartLine)
            {
                return TableCellType.HeaderRow;
            }

            if (this.IsOddRow(logicalLineNumber))
            {
                return TableCellType.OddRow;
            }

            return TableCellType.EvenRow;
        }

        #endregion Internal Methods

        #region Public Methods

        /// <summary>
        /// Two nulls or the same instance are equal, and a single null is not. Otherwise the line
        /// range and column count must match. Justifications follow the same rule as widths and are
        /// compared only if either side has them, and computing them needs the Document. So two
        /// equal tables that have computed neither compare equal without any measuring.
        /// </summary>
        public static bool operator ==(TableInfo obj1, TableInfo obj2)

        {
            //If both are null, or both are same instance, return true.
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            //If one is null, but not both, return false. (we already know they are both not null from the above if statement.)
            if (obj1 is null)
            {
                return false;
            }

            if (obj2 is null)
            {
                return false;
            }

            //Compare all of the two objects properties, for equality.
            if (obj1.StartLine != obj2.StartLine ||
                obj1.EndLine != obj2.EndLine ||
                obj1.Columns != obj2.Columns)
            {
                return false;
            }

            // Widths are compared only if at least one side has already computed them, because
            // computing them needs a KezaSheet and text measuring. Comparing this way can fill
            // in the cached widths of either operand as a side effect.
            if (obj1.ColumnWidths != null || obj2.ColumnWidths != null)
            {
                //only calculate these if we need to, as the KezaSheet might not be there, or Measure text may not be allowed.
                if (obj1.ColumnWidths == null)
                {
                    obj1.CalculateColumnWidths();
                }

                if (obj2.ColumnWidths == null)
                {
                    obj2.CalculateColumnWidths();
                }
                if (obj1.ColumnWidths.Length != obj2.ColumnWidths.Length)
                {
                    return false;
                }

                //well iterate over each item in an array, checking each value.
                for (int counter = 0; counter < obj1.ColumnWidths.Length; counter++)
                {
                    if (obj1.ColumnWidths[counter] != obj2.ColumnWidths[counter])
                    {
                        return false;
                    }
                }
            }

            // Computing justifications parses StartLine from each operand's own Document. Tables
            // over different documents can therefore differ here even when their ranges match.
            if (obj1.Justifications != null || obj2.Justifications != null)
            {
                //only calculate these if we need to, as the KezaSheet might not be there, or Measure text may not be allowed.
                if (obj1.Justifications == null)
                {
                    obj1.CalculateJustifications();
                }

                if (obj2.Justifications == null)
                {
                    obj2.CalculateJustifications();
                }

                if (obj1.Justifications.Length != obj2.Justifications.Length)
                {
                    return false;
                }

                //well iterate over each item in an array, checking each value.
                for (int counter = 0; counter < obj1.Justifications.Length; counter++)
                {
                    if (obj1.Justifications[counter] != obj2.Justifications[counter])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Exact negation of ==, including its side effect of filling cached widths or
        /// justifications.
        /// </summary>
        public static bool operator !=(TableInfo obj1, TableInfo obj2)
        {
            return !(obj1 == obj2);
        }

        #endregion Public Methods
    }
}
