/*
 * Holds measurements for one document under one set of layout settings, shared by every KezaSheet
 * registered through Init: one Y position and height per logical line, wrapped text line groups
 * keyed by line number, and measured text widths. CalculateWrappingAndHeight measures the lines
 * around a starting line at once and estimates the total height by extrapolating their average
 * height. A background task then measures every line and replaces the estimate with the exact sum.
 * Document events for inserted, removed and modified lines shift Ys, rekey cached line groups and
 * ask every registered sheet to redraw. Measuring goes through FirstKezaSheet, so it needs a sheet
 * registered by Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keza.Model;
using SkiaSharp;
using Keza.Type;
using WelreLio.Sys.Logging;
using System.Threading.Tasks;

namespace Keza.View
{
    public class ViewInfoCache : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.ViewInfoCache");

        /// <summary>
        /// These six values are what ViewInfoCacheManager joins into its key, so sheets showing the
        /// same document with the same layout settings share one instance.
        /// </summary>
        public readonly Document Document;
        public readonly int Width;
        public readonly int ZoomLevel;
        public readonly bool UseFixedWidthFont;
        public readonly bool HideSystemText;
        public readonly ViewTypefaceInfo ViewTypefaceInfo;

        /// <summary>
        /// Created by the first Init rather than by the constructor; Dispose calls its Dispose.
        /// </summary>
        private TableInfoCache tableInfoCache;
        private float totalHeight;

        /// <summary>
        /// Measured widths keyed by the text string; Reset clears it along with the line caches.
        /// </summary>
        internal readonly SimpleCache<string, float> TextSequenceWidthCache = new SimpleCache<string, float>(10000, 5);

        private readonly object kezaSheetsLock = new object();
        /// <summary>
        /// Sheets in registration order. The first one does all measuring, and an empty list is
        /// what makes IsInUse false.
        /// </summary>
        private readonly List<KezaSheet> kezaSheets = new List<KezaSheet>();

        /// <summary>
        /// Stamped right after a height pass sets TotalHeight, so IsHeightChangeDueToResize can
        /// tell a height change from that pass apart from one caused by a later edit.
        /// </summary>
        private DateTime HeightChangedDueToResizeDateTime = DateTime.MinValue;

        /// <summary>
        /// Returns null when no sheet is registered; the background pass relies on that to stop
        /// early.
        /// </summary>
        internal KezaSheet FirstKezaSheet { get { lock (kezaSheetsLock) { return kezaSheets.Count > 0 ? kezaSheets[0] : null; } } }

        /// <summary>
        /// Wrapped text line groups per logical line number. AdjustTextLineCache shifts the keys on
        /// inserts and removals so each entry stays with its line.
        /// </summary>
        private SimpleCache<int, List<AutoDisposingList<TextLine>>> textLineGroupsCache =
            new SimpleCache<int, List<AutoDisposingList<TextLine>>>(1000, 5);

        private readonly object lineYInfoCacheLock = new object();
        /// <summary>
        /// One entry per logical line, with the list index equal to the line number, holding the
        /// line's top Y and its height info. Writes happen under lineYInfoCacheLock.
        /// </summary>
        private List<LineYInfo> lineYInfoCache = new List<LineYInfo>();

        /// <summary>
        /// Incremented only by GetTextLineGroups, on hits and on stored misses.
        /// </summary>
        private int lineCacheHits = 0;
        private int lineCacheMisses = 0;

        /// <summary>
        /// When false, GetTextLineGroups lays out every request and stores nothing.
        /// </summary>
        private bool enableLineCache = true;

        public DateTime PendingDocumentHeightChangedDateTime { get; set; }
        /// <summary>
        /// Setting an equal value does nothing. A real change stamps
        /// PendingDocumentHeightChangedDateTime with the UTC time.
        /// </summary>
        public float TotalHeight
        {
            get { return totalHeight; }
            set
            {
                if(totalHeight != value)
                {
                    totalHeight = value;
                    PendingDocumentHeightChangedDateTime = DateTime.UtcNow;
                }
            }
        }
        /// <summary>
        /// Pending minus resize stamp: a change at t followed by the resize stamp at t+2 ms gives
        /// -2 ms, so true; an edit changing the height at t+500 ms gives about 498 ms, so false.
        /// </summary>
        public bool IsHeightChangeDueToResize { get { return (PendingDocumentHeightChangedDateTime - HeightChangedDueToResizeDateTime).TotalMilliseconds < 10; } }
        /// <summary>
        /// ViewInfoCacheManager disposes the cache once this turns false.
        /// </summary>
        public bool IsInUse { get { return kezaSheets.Count > 0; } }
        public bool IsBackgroundHeightCaching { get; private set; }

        /// <summary>
        /// Only the insert and remove events are subscribed here. The modify and refresh events are
        /// subscribed in the first Init, after the table cache exists.
        /// </summary>
        public ViewInfoCache(
            Document document, 
            int width, 
            int zoomLevel, 
            bool useFixedWidthFont, 
            bool hideSystemText, 
            ViewTypefaceInfo viewTypefaceInfo)
        {
            this.Document = document;
            this.Width = width;
            this.ZoomLevel = zoomLevel;
            this.UseFixedWidthFont = useFixedWidthFont;
            this.HideSystemText = hideSystemText;
            this.ViewTypefaceInfo = viewTypefaceInfo;

            Reset();

            Document.OnUpdateCacheLinesInserted += Document_OnLinesInserted;
            Document.OnUpdateCacheLinesRemoved += Document_OnLinesRemoved;
        }

        public void Dispose()
        {
            Reset();

            Document.OnUpdateCacheLinesInserted -= Document_OnLinesInserted;
            Document.OnUpdateCacheLinesRemoved -= Document_OnLinesRemoved;
            Document.OnUpdateCacheLineModified -= Document_OnLineModified;
            Document.OnUpdateCacheLineRefresh -= Document_OnLineModified;

            tableInfoCache.Dispose();
        }

        /// <summary>
        /// Writes totalHeight directly, not through the setter, so no height-change time is
        /// stamped. IsInitialized then reports false until a height pass sets a nonzero total.
        /// </summary>
        public void Reset()
        {

            textLineGroupsCache.Clear();

            lock (lineYInfoCacheLock)
            {
                lineYInfoCache.Clear();
            }

            this.TextSequenceWidthCache.Clear();
            this.totalHeight = 0;
        }

        /// <summary>
        /// Only unregisters the sheet; disposing the empty cache is left to
        /// ViewInfoCacheManager.Release.
        /// </summary>
        public void Release(KezaSheet kezaSheet)
        {
            lock (kezaSheetsLock)
            {
                kezaSheets.Remove(kezaSheet);
            }
        }

        public void Init(KezaSheet kezaSheet)
        {
            lock (kezaSheetsLock)
            {
                kezaSheets.Add(kezaSheet);
            }
            // Only create this cache after something wants to use me (a KezaSheet)
            if (tableInfoCache == null)
            {
                tableInfoCache = new TableInfoCache(this, Document);
                // After the table cache, so that a changed table is found anew before the line is measured.
                Document.OnUpdateCacheLineModified += Document_OnLineModified;
                Document.OnUpdateCacheLineRefresh += Document_OnLineModified;
            }
        }

        /// <summary>
        /// Entries are appended, so line numbers match list indexes only when the list starts
        /// empty, as Reset leaves it. Lines below the start are measured downward until their
        /// height reaches the visible-section threshold, and lines above it upward until the
        /// above-visible threshold. Every other line gets a placeholder, so the list has one entry
        /// per line before the background pass begins.
        /// </summary>
        internal void CalculateWrappingAndHeight(float startingY, int startingLineNum, float oldHeight)
        {
            var lineCount = Document.LineCountWithPlaceholder;

            // To really determine total document height without figuring out each line
            // the most accurate way we found is to take the average of 2 estimates :
            // 1- Count the actual lines calculated above the visible portion
            // 2- Count the actual lines calculated below the visible portion
            // Then take the average of those 2 estimates and extrapolate on the number of lines in document
            // This has the benefits that any big misjudgements tend to be averaged out
            float totalHeightBelowTop = 0;
            float totalHeightAboveTop = 0;

            int linesCalculatedBelowTop = 0;
            int linesCalculatedAboveTop = 0;

            lock (lineYInfoCacheLock)
            {
                // Add empty ones for the ones above the start
                for (int i = 0; i < startingLineNum; i++)
                {
                    // Placeholders with Y float.MinValue and no height info; the upward loop below
                    // replaces those nearest the start.
                    lineYInfoCache.Add(new LineYInfo(float.MinValue, null, true));
                }

                float currentY = startingY;
                for (int i = startingLineNum; i < lineCount; i++)
                {
                    // Once the measured height reaches the threshold, every remaining line gets a
                    // float.MaxValue placeholder instead of being measured.
                    if (totalHeightBelowTop < KezaViewConstants.VisibleSectionMinHeightToRecalculateOnResize)
                    {
                        LogicalLineHeightInfo heightInfo = FirstKezaSheet.GetLogicalLineHeightInfo(i);
                        lineYInfoCache.Add(new LineYInfo(currentY, heightInfo, false));
                        currentY += heightInfo.TotalHeight;
                        totalHeightBelowTop += heightInfo.TotalHeight;
                        linesCalculatedBelowTop++;
                    }
                    else
                    {
                        lineYInfoCache.Add(new LineYInfo(float.MaxValue, null, true));
                    }
                }

                currentY = startingY;
                // Line i's top becomes startingY minus the heights of lines i through
                // startingLineNum-1, so Ys above the start go below startingY.
                for (int i = startingLineNum - 1; i >= 0; i--)
                {
                    if (totalHeightAboveTop >= KezaViewConstants.AboveVisibleSectionMinHeightToRecalculateOnResize) break;
                    LogicalLineHeightInfo heightInfo = FirstKezaSheet.GetLogicalLineHeightInfo(i);
                    currentY -= heightInfo.TotalHeight;
                    lineYInfoCache[i] = new LineYInfo(currentY, heightInfo, false);
                    totalHeightAboveTop += heightInfo.TotalHeight;
                    linesCalculatedAboveTop++;
                }

                // Example: 30 measured lines totalling 600 give 20 per line; with 1000 lines and a
                // NormalLineSpacing of 5 the estimate is 20 * 1000 - 5 = 19995.
                if (oldHeight == 0)
                {
                    float averageHeightPerLine = (totalHeightBelowTop + totalHeightAboveTop) /
                                                   (linesCalculatedBelowTop + linesCalculatedAboveTop);
                    TotalHeight = (averageHeightPerLine * lineCount) - FirstKezaSheet.NormalLineSpacing;
                    FirstKezaSheet.SetInitialDocumentHeight();
                }
                else
                {
                    // A known previous height is kept rather than re-estimated; the background
                    // pass then sets the exact value.
                    TotalHeight = oldHeight;
                }

                // Stamped after TotalHeight is set so that IsHeightChangeDueToResize treats
                // this change as coming from the resize.
                HeightChangedDueToResizeDateTime = DateTime.UtcNow;
            }
            StartBackgroundHeightCaching(startingY, startingLineNum, oldHeight);
        }

        private void StartBackgroundHeightCaching(float startingY, int startingLineNum, float oldHeight)
        {
            // Set before the task starts, so a caller that waits for the pass can't miss it.
            IsBackgroundHeightCaching = true;
            Task.Run(() =>
            {
                var lineCount = Document.LineCountWithPlaceholder;

                float currentY = startingY;

                // The whole pass holds lineYInfoCacheLock, so the locked sections of the edit
                // handlers wait until it finishes.
                lock (lineYInfoCacheLock)
                {
                    IsBackgroundHeightCaching = true;

                    float accumBackgroundCacheAbove = 0f;
                    float accumBackgroundCacheBelow = 0f;

                    for (int i = 0; i < lineCount; i++)
                    {
                        int offset = i;
                        int lineNum = startingLineNum + offset;

                        if (lineNum >= lineCount)
                        {
                            offset = -(lineNum - lineCount + 1);
                            lineNum = startingLineNum + offset;
                        }

                        // FirstKezaSheet is null once no sheet uses this cache, so the pass stops.
                        // The totals below are then not applied. It is read once, as a sheet may
                        // be released at any moment.
                        KezaSheet firstKezaSheet = FirstKezaSheet;
                        if (firstKezaSheet == null) break;

                        LogicalLineHeightInfo heightInfo = firstKezaSheet.GetLogicalLineHeightInfo(lineNum);

                        // A line below places its top at the running Y and then advances. A line
                        // above first moves the Y up by its own height, so the Y is that line's
                        // top.
                        if (offset >= 0)
                        {
                            lineYInfoCache[lineNum] = new LineYInfo(currentY, heightInfo, false);
                            accumBackgroundCacheBelow += heightInfo.TotalHeight;
                            currentY = startingY + accumBackgroundCacheBelow;
                        }
                        else
                        {
                            accumBackgroundCacheAbove += heightInfo.TotalHeight;
                            currentY = startingY - accumBackgroundCacheAbove;
                            lineYInfoCache[lineNum] = new LineYInfo(currentY, heightInfo, false);
                        }
                    }

                    IsBackgroundHeightCaching = false;

                    KezaSheet lastKezaSheet = FirstKezaSheet;
                    if (lastKezaSheet != null)
                    {
                        // Same formula as the estimate, but over the actual heights of all lines.
                        TotalHeight = accumBackgroundCacheBelow + accumBackgroundCacheAbove - lastKezaSheet.NormalLineSpacing;
                        HeightChangedDueToResizeDateTime = DateTime.UtcNow;

                        if (lineCount > 0)
                        {
                            float offset = -lineYInfoCache[0].Y;
                            foreach (var t in lineYInfoCache)
                            {
                                t.Y += offset;
                            }
                            lastKezaSheet.SetOffsetNeededAfterHeightSet(offset);
                        }
                    }
                }
            });
        }



        /// <summary>
        /// Does nothing before a height pass has set a nonzero total. Re-measures the line through
        /// the first sheet, drops its cached line groups, and moves every later line by the height
        /// difference. An index past the end of the list is appended below the last entry instead.
        /// </summary>
        public void RefreshLine(int lineNum)
        {
            if (!IsInitialized) return;

            var isLineOutOfBounds = lineNum >= lineYInfoCache.Count;

            if (!isLineOutOfBounds)
                textLineGroupsCache.Remove(lineNum);

            float oldHeight = isLineOutOfBounds ? 0 : lineYInfoCache[lineNum].Height;
            var newHeightInfo = FirstKezaSheet.GetLogicalLineHeightInfo(lineNum);
            float deltaY = newHeightInfo.TotalHeight - oldHeight;

            // A redraw is always requested; it includes everything below only when the height
            // changed.
            SetNeedsDisplay(lineNum, deltaY != 0);

            // An existing line whose height is unchanged needs no Y or total update.
            if (deltaY == 0 && !isLineOutOfBounds) return;

            lock (lineYInfoCacheLock)
            {
                if (!isLineOutOfBounds)
                {
                    lineYInfoCache[lineNum].HeightInfo = newHeightInfo;
                    AdjustLineYs(lineNum + 1, deltaY);
                }
                else
                {
                    lineYInfoCache.Add(new LineYInfo(lineYInfoCache[lineNum - 1].Bottom, newHeightInfo, false));
                }

                if (deltaY != 0)
                {
                    TotalHeight += deltaY;
                }
            }
        }

        /// <summary>
        /// Forwards the redraw request to every registered sheet, under the sheet lock so the list
        /// cannot change during the loop.
        /// </summary>
        private void SetNeedsDisplay(int logicalLineNum, bool everythingBelow, float extraHeightToInvalidate = 0)
        {
            lock (kezaSheetsLock)
            {
                foreach (var s in kezaSheets)
                {
                    s.SetNeedsDisplay(logicalLineNum, everythingBelow, extraHeightToInvalidate);
                }
            }
        }

        internal void ClearTextLineGroupsCache()
        {
            textLineGroupsCache.Clear();
        }

        internal void Document_OnLineModified(object sender, TextModifiedEventArgs e)
        {
            RefreshLine(e.lineModified);
        }

        /// <summary>
        /// Rekeys cached line groups first, then inserts count entries at the insert point. Each
        /// new entry has the Y of the line that was there, or the bottom of the last line when
        /// appending, and no height info. Later Ys and TotalHeight are not moved here.
        /// </summary>
        internal void Document_OnLinesInserted(object sender, TextModifiedEventArgs e)
        {
            AdjustTextLineCache(e.lineModified, e.count);

            lock (lineYInfoCacheLock)
            {
                // Nothing is measured yet (after Reset or before the first height pass), so no Ys
                // move; that pass measures every line.
                if (lineYInfoCache.Count == 0)
                {
                    return;
                }

                float startY;

                if (e.lineModified < lineYInfoCache.Count)
                {
                    startY = lineYInfoCache[e.lineModified].Y;
                }
                else
                {
                    startY = lineYInfoCache[lineYInfoCache.Count - 1].Bottom;
                }

                for (int i = 0; i < e.count; i++)
                {
                    lineYInfoCache.Insert(e.lineModified, new LineYInfo(startY, null, false));
                }

                SetNeedsDisplay(e.lineModified, true);
            }
        }

        internal void Document_OnLinesRemoved(object sender, TextModifiedEventArgs e)
        {
            AdjustTextLineCache(e.lineModified, -e.count);

            lock (lineYInfoCacheLock)
            {
                if (lineYInfoCache.Count == 0)
                {
                    return;
                }

                // accumLost is the negated height of the removed lines. Example: removing lines of
                // 20 and 30 gives -50, which moves every following line up by 50, lowers
                // TotalHeight by 50 and widens the redraw by 50 to cover the vacated area.
                float accumLost = 0;
                for (int i = 0; i < e.count; i++)
                {
                    // Heights are summed before removal because the removal loop below always uses
                    // the same index.
                    accumLost -= lineYInfoCache[e.lineModified + i].Height;
                }

                for (int i = 0; i < e.count; i++)
                {
                    // Each RemoveAt at the same index drops the next removed line, as the list
                    // closes the gap.
                    lineYInfoCache.RemoveAt(e.lineModified);
                }

                AdjustLineYs(e.lineModified, accumLost);
                TotalHeight += accumLost;

                SetNeedsDisplay(e.lineModified, true, -accumLost);
            }
        }

        /// <summary>
        /// A non-table line counts as one group; a table line has one per column, taken from the
        /// table cache that Init creates.
        /// </summary>
        internal int GetGroupsOnLine(int logicalLineNumber)
        {
            if (!Document.IsTable(logicalLineNumber))
                return 1;

            return tableInfoCache.GetColumnsForTableAt(logicalLineNumber);
        }

        internal TableInfo GetTableInfo(int logicalLineNumber)
        {
            return tableInfoCache.GetTableInfo(logicalLineNumber);
        }

        /// <summary>
        /// Callers hold lineYInfoCacheLock while the Ys shift.
        /// </summary>
        private void AdjustLineYs(int lineNum, float delta)
        {
            for (int i = lineNum; i < lineYInfoCache.Count; i++)
            {
                lineYInfoCache[i].Y += delta;
            }
        }

        /// <summary>
        /// Moves cached entries at or after fromLineNumber by delta and updates each TextLine's
        /// logical line number to match. Inserts move keys from the highest down, so no key is
        /// moved onto one not yet moved. Removals drop keys inside the removed range and move the
        /// rest up in ascending order. Example: delta -2 at 5 drops keys 5 and 6, then moves 7 to 5
        /// and 8 to 6.
        /// </summary>
        private void AdjustTextLineCache(int fromLineNumber, int delta)
        {
            // A zero count is rejected with an exception.
            if (delta == 0) throw new Exception("Invalid delta");

            var lineNumbersToKeyMoved = textLineGroupsCache.GetKeysList().Where(lineNum => lineNum >= fromLineNumber).ToList();
            lineNumbersToKeyMoved.Sort();

            if (delta > 0)
            {
                for (int i = lineNumbersToKeyMoved.Count - 1; i >= 0; i--)
                {
                    var lineNum = lineNumbersToKeyMoved[i];
                    foreach (var groupsOnLine in textLineGroupsCache.Get(lineNum))
                    {
                        foreach (TextLine textLineInGroup in groupsOnLine)
                        {
                            textLineInGroup.ChangeLogicalLineNumber(lineNum + delta);
                        }
                    }
                    textLineGroupsCache.Move(lineNum, lineNum + delta);
                }
            }
            else
            {
                for (int i = 0; i < lineNumbersToKeyMoved.Count; i++)
                {
                    var lineNum = lineNumbersToKeyMoved[i];
                    if (lineNum < fromLineNumber - delta)
                    {
                        textLineGroupsCache.Remove(lineNum);
                    }
                    else
                    {
                        foreach (var groupsOnLine in textLineGroupsCache.Get(lineNum))
                        {
                            foreach (TextLine textLineInGroup in groupsOnLine)
                            {
                                textLineInGroup.ChangeLogicalLineNumber(lineNum + delta);
                            }
                        }
                        textLineGroupsCache.Move(lineNum, lineNum + delta);
                    }
                }
            }
        }

        internal float GetLineY(int logicalLineNum)
        {
            if (logicalLineNum == 0) return 0;
            return lineYInfoCache[logicalLineNum].Y;
        }

        internal float GetLineHeight(int logicalLineNum)
        {
            return lineYInfoCache[logicalLineNum].Height;
        }

        internal float GetLineBottom(int logicalLineNum)
        {
            return lineYInfoCache[logicalLineNum].Bottom;
        }

        /// <summary>
        /// A zero total height means no height pass has completed since construction or Reset.
        /// </summary>
        internal bool IsInitialized { get { return totalHeight != 0; } }

        internal int GetLogicalLineNumberAtY(float yPosition, out float yOffset, bool usePlaceholderWhenEmpty)
        {
            if (!IsInitialized)
            {
                yOffset = 0;
                return 0;
            }

            var start = 0;
            var lastLineNum = usePlaceholderWhenEmpty ? (Document.LineCountWithPlaceholder - 1) : (Document.LineCount - 1);
            var end = lastLineNum;
            while (start <= end)
            {
                int currentPivot = start + (end - start) / 2;
                LineYInfo info = lineYInfoCache[currentPivot];
                if ((info.Y <= yPosition) && ((info.Y + info.Height) > yPosition))
                {
                    yOffset = -(yPosition - info.Y);
                    return currentPivot;
                }
                if (info.Y < yPosition)
                {
                    start = currentPivot + 1;
                }
                else
                {
                    end = currentPivot - 1;
                }
            }

            if (start == 0)
            {
                yOffset = -(yPosition - lineYInfoCache[0].Y);
                return 0;

            }
            else
            {
                yOffset = -(yPosition - lineYInfoCache[lastLineNum].Y);
                return lastLineNum;
            }
        }

        /// <summary>
        /// With onlyFromCache, a miss returns null without laying the line out. Otherwise the first
        /// sheet lays out the line using its word-wrap setting, and the result is stored under the
        /// line number.
        /// </summary>
        internal List<AutoDisposingList<TextLine>> GetTextLineGroups(
           int logicalLineNumber,
           bool onlyFromCache = false)
        {
            int key = logicalLineNumber;
            if (enableLineCache && textLineGroupsCache.ContainsKey(key))
            {
                lineCacheHits++;

                return textLineGroupsCache.Get(key);
            }
            if (onlyFromCache) return null;
            var textLineGroups = FirstKezaSheet.GetTextLineGroups(logicalLineNumber, true, FirstKezaSheet.DisableWordWrap);

            if (enableLineCache)
            {
                textLineGroupsCache.Set(key, textLineGroups);
                lineCacheMisses++;
            }

            return textLineGroups;
        }

        /// <summary>
        /// Null for placeholder entries and for inserted lines not yet refreshed, since those
        /// entries are created without height info.
        /// </summary>
        internal LogicalLineHeightInfo GetLogicalLineHeightInfo(int logicalLineNumber)
        {
            return lineYInfoCache[logicalLineNumber].HeightInfo;
        }
    }
}
