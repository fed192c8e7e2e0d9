/*
 * Lays out one text document as several side-by-side columns, where each column is its own sheet
 * showing a later stretch of the same text. Resize and scale changes decide how many columns are
 * live. New columns are created or faded in, surplus ones fade out, and the slow timer removes
 * fully faded columns on the main thread. Each column is drawn by a stack of fixed-height canvas
 * views that LayoutColumns creates, positions and discards to match the visible rect. Pointer
 * input is mapped to a column, then shifted into that sheet's own coordinates before it is passed
 * on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
	public class MultiColumnKezaOrganizer : SimpleKezaOrganizer
	{
		/// <summary>
		/// Guards the sheet array and numLiveColumns; both the status changes and the slow-timer
		/// removal scan take it.
		/// </summary>
		private readonly object columnChangesLock = new object();

		private readonly int MaxColumns = 10;
		private KezaSheet[] kezaSheets;
		private int activeColumn;
		/// <summary>
		/// One map per column, keyed by each canvas view's top Y in sheet coordinates. Keys are
		/// multiples of MaxCanvasHeight.
		/// </summary>
		private ConcurrentDictionary<int, IKezaCanvasView>[] columnsOfKezaCanvasViews;
		private int layoutXOffset;
		/// <summary>
		/// Current, possibly mid-animation, horizontal offset; layoutXOffset is the copy taken at
		/// the last layout and is what frames and AdjustX use.
		/// </summary>
		private int xOffset;
		private int xOffsetSrc;
		private int xOffsetDest;
		private DateTime xOffsetStartTime;
		private DateTime xOffsetEndTime;
		/// <summary>
		/// Count of columns requested by the last AdjustSheetStatuses call; faded-out sheets may
		/// still exist beyond it.
		/// </summary>
		public int numLiveColumns;
		private DateTime lastResizeTime;
		protected bool isResizeTestPending;
		private bool firstResize = true;

		protected override KezaSheet MasterKezaSheet
		{
			get
			{
				if (kezaSheets == null)
					return null;

				return kezaSheets[0];
			}
		}

		protected override KezaSheet ActiveKezaSheet => kezaSheets[activeColumn];

		protected int ColumnWidth => KezaPreferences.ColumnWidth;

		/// <summary>
		/// Vertical step between columns: column c is shifted up by c times this value, so it
		/// continues the text where column c-1 leaves the view. It is seeded from the first height
		/// and then tracks the superview height.
		/// </summary>
		private int ColumnYOffset { get; set; }

		public MultiColumnKezaOrganizer(IKezaWrapperView kezaWrapperView)
			: base(kezaWrapperView)
		{
			kezaSheets = new KezaSheet[MaxColumns];
			columnsOfKezaCanvasViews = new ConcurrentDictionary<int, IKezaCanvasView>[MaxColumns];
			for (int c = 0; c < MaxColumns; c++)
			{
				columnsOfKezaCanvasViews[c] = new ConcurrentDictionary<int, IKezaCanvasView>();
			}
		}

		/// <summary>
		/// A width below one column is handled at once, because the scale must shrink right away;
		/// otherwise the test waits until the fast timer sees WaitBeforeResizeTest pass since the
		/// latest resize.
		/// </summary>
		public override void OnResized(int width, int height)
		{
			Width = width;
			Height = height;
			isResizeTestPending = true;
			lastResizeTime = DateTime.UtcNow;

			if (Width < ColumnWidth)
				PerformResizeTest();

			if (ColumnYOffset == 0)
				ColumnYOffset = Height;

			// On the first resize the columns are centered with zero animation time, so the offset
			// snaps into place instead of sliding.
			if (firstResize)
			{
				firstResize = false;
				int liveColumns = Math.Max(1, Width / ColumnWidth);
				CenterColumns(liveColumns, 0);
				AdjustSheetStatuses(liveColumns);

				PositionSheets();
			}
			else
			{
				LayoutColumns();
			}
		}
		/// <summary>
		/// A zero time sets xOffset directly; otherwise it records source, target and times, and
		/// OnFastTimer moves xOffset while it differs from xOffsetDest.
		/// </summary>
		private void AnimateXOffsetTo(int target, int animationTime)
		{
			if (animationTime == 0)
			{
				xOffset = xOffsetDest = target;
				return;
			}

			xOffsetSrc = xOffset;
			xOffsetDest = target;

			TimeSpan timeSpan = TimeSpan.FromMilliseconds(animationTime);
			xOffsetStartTime = DateTime.UtcNow;
			xOffsetEndTime = xOffsetStartTime + timeSpan;
		}
		/// <summary>
		/// Columns below the target are created or faded back in, and all others fade out; sheets
		/// are not removed here, only later once IsFadedOut in OnSlowTimer.
		/// </summary>
		protected void AdjustSheetStatuses(int targetLiveColumns)
		{
			lock (columnChangesLock)
			{
				for (int colNum = 0; colNum < MaxColumns; colNum++)
				{
					if (colNum < targetLiveColumns)
					{
						if (kezaSheets[colNum] == null)
						{
							AddKezaSheet(colNum);
						}
						else if (kezaSheets[colNum].IsFadedOutOrFading)
						{
							kezaSheets[colNum].FadeIn(KezaViewConstants.FadeInDelay);
						}
					}
					else
					{
						if (kezaSheets[colNum] != null)
						{
							kezaSheets[colNum].FadeOut(KezaViewConstants.FadeOutDelay);
						}
					}
				}

				numLiveColumns = targetLiveColumns;
			}
		}

		public override void OnSuperviewResized(int width, int height)
		{
			KezaWrapperView.UpdateVisibleRect();
			if (ColumnYOffset != height)
			{
				ColumnYOffset = height;
				PositionSheets();
			}
		}

		/// <summary>
		/// For the first sheet MasterKezaSheet is still null, so zoom and font are copied only into
		/// later columns. Those also share cursor info with column 0, so every column edits one
		/// cursor. Scale is set before PositionSheets so the first layout uses it, and Init and the
		/// fade-in run last.
		/// </summary>
		private KezaSheet AddKezaSheet(int index)
		{
			var newKezaSheet = new KezaSheet(this, KezaWrapperView, Document, KezaWrapperView.GetSpellChecker(), ViewTypefaceInfo, index == 0);
			if (MasterKezaSheet != null)
			{
				newKezaSheet.ZoomLevel = MasterKezaSheet.ZoomLevel;
				newKezaSheet.UseFixedWidthFont = MasterKezaSheet.UseFixedWidthFont;
			}

			kezaSheets[index] = newKezaSheet;
			
			if (index > 0)
				newKezaSheet.ShareCursorInfo(MasterKezaSheet);

			newKezaSheet.Scale = Scale;
			PositionSheets();

			newKezaSheet.Init();
			newKezaSheet.FadeIn(index == 0 ? KezaViewConstants.FadeInDelayFirstColumn : KezaViewConstants.FadeInDelay);
			return newKezaSheet;
		}

		public override void SetNeedsDisplay()
		{
			LayoutColumns();

			for (int colNum = 0; colNum < MaxColumns; colNum++)
			{
				if (columnsOfKezaCanvasViews[colNum] == null)
					return;

				var canvasViews = columnsOfKezaCanvasViews[colNum];
				foreach (int viewY in canvasViews.Keys)
				{
					SKRect dirtyRect = new SKRect(0, viewY, ColumnWidth, viewY + KezaViewConstants.MaxCanvasHeight);
					// Shifting by viewY turns the rect into view-local coordinates, 0 to
					// MaxCanvasHeight tall, so each canvas view is redrawn in full.
					dirtyRect.Top -= viewY;
					dirtyRect.Bottom -= viewY;
					canvasViews[viewY].SetNeedsDisplay(dirtyRect);
				}
			}
		}

		public override void RefreshVisibleLines()
		{
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
					kezaSheet.RefreshVisibleLines();
			}
		}

		protected override void OnDocumentHeightChanged(bool isHeightChangeDueToResize)
		{
			KezaWrapperView.KezaInvokeOnMainThreadAndWait(() => {
				LayoutColumns();
				if (isHeightChangeDueToResize)
				{
					// The scroll and redraw run only for resize-driven height changes, inside the
					// same main-thread call as the layout.
					ActiveKezaSheet.ScrollAfterResize();
					SetNeedsDisplay();
				}
			});
		}

		protected void PositionSheets()
		{
			for (int i = 0; i < kezaSheets.Length; ++i)
			{
				var kezaSheet = kezaSheets[i];
				if (kezaSheet != null)
				{
					// Sheet i is told it starts i steps of ColumnYOffset/Scale above the view,
					// matching the shift LayoutColumns applies to its canvas views.
					kezaSheet.YOffsetFromView = i * -(ColumnYOffset / Scale);

					kezaSheet.SetWidth(ColumnWidth);
				}
			}
			LayoutColumns();
		}

		private void RemoveKezaSheet(int index)
		{
			kezaSheets[index].Dispose();
			kezaSheets[index] = null;

			// Moves the active column down to the nearest column that still has a sheet.
			while (kezaSheets[activeColumn] == null)
				activeColumn--;

			PositionSheets();
		}

		/// <summary>
		/// Three passes: create and place the canvas views that cover the visible rect plus
		/// overdraw, then drop views of live columns that fell out of range, then drop every view
		/// of a column whose sheet is gone.
		/// </summary>
		protected void LayoutColumns()
		{
			SKRect visibleRect = KezaWrapperView.GetVisibleRect();
			visibleRect = MathHelper.Scale(visibleRect, 1 / Scale);

			int visibleTop = (int)Math.Max(0, visibleRect.Top - KezaViewConstants.VerticalOverdrawLimit);
			int visibleBottom = (int)visibleRect.Bottom + KezaViewConstants.VerticalOverdrawLimit;

			layoutXOffset = xOffset;

			for (int colNum = 0; colNum < kezaSheets.Length; ++colNum)
			{
				if (kezaSheets[colNum] != null)
				{
					float yOffset = colNum * -ColumnYOffset;

					var sheetKezaCanvasViews = columnsOfKezaCanvasViews[colNum];
					// Both bounds are snapped to multiples of MaxCanvasHeight, with the end
					// rounded up. E.g. with a height of 1000, ColumnYOffset 800, column 1 and a
					// visible range of 0 to 900: start is 800/1000*1000 = 0 and end is
					// (1700+999)/1000*1000 = 2000, so views at 0 and 1000 are placed at screen Y
					// -800 and 200.
					int drawStartY = ((visibleTop - (int)yOffset) / KezaViewConstants.MaxCanvasHeight) * KezaViewConstants.MaxCanvasHeight;
					int drawEndY = ((visibleBottom - (int)yOffset + KezaViewConstants.MaxCanvasHeight - 1) / KezaViewConstants.MaxCanvasHeight) * KezaViewConstants.MaxCanvasHeight;
					for (int viewY = drawStartY; viewY < drawEndY; viewY += KezaViewConstants.MaxCanvasHeight)
					{
						// A new view is marked dirty over its whole area so it draws once before
						// any sheet reports changes.
						if (!sheetKezaCanvasViews.ContainsKey(viewY))
						{
							sheetKezaCanvasViews[viewY] = KezaWrapperView.AddKezaCanvasView(kezaSheets[colNum]);
							SKRect dirtyRect = new SKRect(0, 0, ColumnWidth, KezaViewConstants.MaxCanvasHeight);
							sheetKezaCanvasViews[viewY].SetNeedsDisplay(dirtyRect);
						}

						// Frames are built in unscaled units and scaled once, so columns sit
						// ColumnWidth apart starting at layoutXOffset.
						SKRect kezaCanvasViewFrame = new SKRect(colNum * ColumnWidth + layoutXOffset, viewY + yOffset, colNum * ColumnWidth + layoutXOffset + ColumnWidth, viewY + yOffset + KezaViewConstants.MaxCanvasHeight);
						kezaCanvasViewFrame = MathHelper.Scale(kezaCanvasViewFrame, Scale);
						KezaWrapperView.SetKezaCanvasViewFrame(sheetKezaCanvasViews[viewY], kezaCanvasViewFrame);
					}
				}
			}

			for (int colNum = 0; colNum < kezaSheets.Length; ++colNum)
			{
				if (kezaSheets[colNum] != null)
				{
					// Keys are collected first and removed after the scan, so the dictionary is
					// not changed while it is being enumerated.
					var removeKeys = new List<int>();
					float yOffset = colNum * -ColumnYOffset;

					var sheetKezaCanvasViews = columnsOfKezaCanvasViews[colNum];
					int drawStartY = ((visibleTop - (int)yOffset) / KezaViewConstants.MaxCanvasHeight) * KezaViewConstants.MaxCanvasHeight;
					int drawEndY = ((visibleBottom - (int)yOffset + KezaViewConstants.MaxCanvasHeight - 1) / KezaViewConstants.MaxCanvasHeight) * KezaViewConstants.MaxCanvasHeight;
					foreach (int viewY in sheetKezaCanvasViews.Keys)
					{
						if (viewY < drawStartY || viewY >= drawEndY)
						{
							KezaWrapperView.RemoveKezaCanvasView(sheetKezaCanvasViews[viewY]);
							removeKeys.Add(viewY);
						}
					}

					foreach (int removeKey in removeKeys)
					{
						sheetKezaCanvasViews.TryRemove(removeKey, out _);
					}
				}
			}

			for (int colNum = 0; colNum < kezaSheets.Length; ++colNum)
			{
				if (kezaSheets[colNum] == null)
				{
					var sheetKezaCanvasViews = columnsOfKezaCanvasViews[colNum];
					foreach (int viewY in sheetKezaCanvasViews.Keys)
					{
						KezaWrapperView.RemoveKezaCanvasView(sheetKezaCanvasViews[viewY]);
					}
					sheetKezaCanvasViews.Clear();
				}
			}
		}

		/// <summary>
		/// Rects are in unscaled units, skip fading columns, and take their height from the master
		/// sheet's total height.
		/// </summary>
		public override List<SKRect> GetSheetRects()
		{
			var result = new List<SKRect>();
			for (int colNum = 0; colNum < kezaSheets.Length; ++colNum)
			{
				if (kezaSheets[colNum] != null && !kezaSheets[colNum].IsFadedOutOrFading)
				{
					float yOffset = colNum * -ColumnYOffset;

					var sheetRect = new SKRect(colNum * ColumnWidth + layoutXOffset, yOffset, colNum * ColumnWidth + layoutXOffset + ColumnWidth, yOffset + MasterKezaSheet.TotalHeight);
					result.Add(sheetRect);
				}
			}

			return result;
		}

		protected override void OnZoomLevelSet(int value)
		{
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
				{
					kezaSheet.ZoomLevel = value;
				}
			}
		}

		protected override void OnUseFixedWidthFontSet(bool value)
		{
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
				{
					kezaSheet.UseFixedWidthFont = value;
				}
			}
		}

		protected override void OnViewTypefaceInfoSet(ViewTypefaceInfo value)
		{
			if (kezaSheets == null)
				return;

			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
				{
					kezaSheet.ViewTypefaceInfo = value;
				}
			}
		}

		protected override void OnHideSystemTextSet(bool value)
		{
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
				{
					kezaSheet.HideSystemText = value;
				}
			}
		}

		/// <summary>
		/// Repositioning follows because sheet Y offsets depend on Scale.
		/// </summary>
		protected override void OnScaleSet(float value)
		{
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null)
				{
					kezaSheet.Scale = value;
				}
			}

			PositionSheets();
		}

		/// <summary>
		/// If the cursor moved above the top of a later column, the previous column holds it now,
		/// so the active column moves back one and the new location is highlighted.
		/// </summary>
		public override void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
		{
			base.MoveCursor(command, extendSelection, triggerScroll);

			if (activeColumn > 0)
			{ 
				var cursorRect = ActiveKezaSheet.GetCursorRectFromTextPosition(ActiveKezaSheet.CursorState.Left);
				if (cursorRect.MidY + ActiveKezaSheet.YOffsetFromView < 0)
				{
					activeColumn--;
					ActiveKezaSheet.HighlightCursorLocation();
				}
			}
		}

		/// <summary>
		/// The column hit here stays active until the next pointer down, so OnPointerUp maps its
		/// point into that same column.
		/// </summary>
		public override void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, out bool didActionResult)
		{
			activeColumn = GetColumnAt(x);
 
			base.OnPointerDown(AdjustX(x, activeColumn), AdjustY(y, activeColumn), clickCount, buttonNumber, isShift, isControl, isAlt, isCmd, interactiveControlsOnly, out didActionResult);
		}

		public override TextPosition GetTextPositionAtPoint(SKPoint point)
		{
			activeColumn = GetColumnAt(point.X);
			return base.GetTextPositionAtPoint(new SKPoint(AdjustX(point.X, activeColumn), AdjustY(point.Y, activeColumn)));
		}

		/// <summary>
		/// Converts a view X into sheet X: unscale, then subtract the column's left edge. E.g.
		/// Scale 0.5, x 700, column 1, width 600, offset 50: 1400 - 600 - 50 = 750.
		/// </summary>
		private float AdjustX(float x, int columnNum)
		{
			x /= Scale;
			return x - columnNum * ColumnWidth - layoutXOffset;
		}

		/// <summary>
		/// Adds back the column's upward shift so Y lands in sheet coordinates.
		/// </summary>
		private float AdjustY(float y, int columnNum)
		{
			y /= Scale;
			return y + columnNum * ColumnYOffset / Scale;
		}

		private int GetColumnAt(float x)
		{
			x /= Scale;
			// The column index is clamped to 0 to MaxColumns-1 and then stepped down past empty
			// slots to the nearest existing sheet.
			int columnNum = (int)Math.Max(0, Math.Min((x - xOffset) / ColumnWidth, MaxColumns - 1));
			for (; kezaSheets[columnNum] == null; columnNum--) { }
			
			return columnNum;
		}

		public override void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
		{
			int columnNum = GetColumnAt(x);
			// The column under the pointer gets the move, but press and selection state come from
			// the active sheet, so a drag that started in one column keeps its mode.
			kezaSheets[columnNum].OnPointerMoved(AdjustX(x, columnNum), AdjustY(y, columnNum), ActiveKezaSheet.IsPointerPressing, ActiveKezaSheet.IsShiftDownAtPointerDown, ActiveKezaSheet.PointerSelectMode, isShift, isControl, isAlt, isCmd, isScroll);
		}

		public override void BoundsChanged(float x, float y)
		{
			LayoutColumns();

			// A bounds change counts as a scroll-flagged pointer move so the sheet under the
			// pointer can update.
			OnPointerMoved(x, y, false, false, false, false, true);
		}

		public override void OnPointerUp(float x, float y)
		{
			base.OnPointerUp(AdjustX(x, activeColumn), AdjustY(y, activeColumn));
		}

		// this is called when user changes text or arrow keys around
		public override void CursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
		{
			base.CursorStateChanged(source, oldCursorState, wasTextModifiedDuringCursorStateChange);

			// The source sheet is skipped because it already applied the change itself.
			foreach (var kezaSheet in kezaSheets)
			{
				if (kezaSheet != null && kezaSheet != source)
					kezaSheet.CursorStateChanged(oldCursorState, wasTextModifiedDuringCursorStateChange);
			}
		}

		protected override void OnSlowTimer(object source, EventArgs e)
		{
			base.OnSlowTimer(source, e);

			if ((MasterKezaSheet == null) || (MasterKezaSheet.TotalHeight == 0))
				return;

			lock (columnChangesLock)
			{
				// The loop starts at 1, so the master column is never removed here.
				for (int colNum = 1; colNum < MaxColumns; ++colNum)
				{
					// remove columns that are hidden and animation is completed
					if (kezaSheets[colNum] != null)
					{
						if (kezaSheets[colNum].IsFadedOut)
						{
							int colToRemove = colNum;
							// Copy the index so the closure removes the column seen in this loop
							// pass.
							// Not waited on while the lock is held, as the main thread takes it to
							// change the columns; the column is checked again there.
							KezaWrapperView.KezaBeginInvokeOnMainThread(() =>
							{
								if (kezaSheets[colToRemove] != null && kezaSheets[colToRemove].IsFadedOut)
									RemoveKezaSheet(colToRemove);
							});
						}
					}
				}
			}
		}

		protected override void OnFastTimer(object source, EventArgs e)
		{
			// handle animations
			base.OnFastTimer(source, e);

			if (xOffset != xOffsetDest)
			{
				// The eased fraction is elapsed time over total time; LayoutColumns is posted to
				// the main thread instead of run on the timer.
				float totalTime = (float)(xOffsetEndTime - xOffsetStartTime).TotalMilliseconds;
				float curTime = (float)(DateTime.UtcNow - xOffsetStartTime).TotalMilliseconds;

				xOffset = (int)MathHelper.InterpolateEaseInAndOut(xOffsetSrc, xOffsetDest, curTime / totalTime);
				KezaWrapperView.KezaBeginInvokeOnMainThread(LayoutColumns);
			}

			// has it been long enough since the last resize
			if (((DateTime.UtcNow - lastResizeTime).TotalMilliseconds > KezaViewConstants.WaitBeforeResizeTest) && isResizeTestPending)
			{
				KezaWrapperView.KezaBeginInvokeOnMainThread(PerformResizeTest);
			}
		}

		/// <summary>
		/// Below one column width the view is scaled down to fit exactly one column; otherwise
		/// scale is 1. E.g. width 300 and column width 600 give scale 0.5 and one column, and width
		/// 1900 gives scale 1 and three columns.
		/// </summary>
		protected virtual void PerformResizeTest()
		{
			if (Width >= ColumnWidth)
			{
				Scale = 1.0f;
			}
			else
			{
				Scale = (float)Width / ColumnWidth;
			}

			int targetLiveColumns = Math.Max(1, (int)(Width / Scale) / ColumnWidth);
			if (targetLiveColumns != numLiveColumns)
			{
				AdjustSheetStatuses(targetLiveColumns);
				PositionSheets();

				// Centering is delayed by SlideOverDelay and then animated, so fading columns
				// appear before the slide.
				KezaUtilities.ExecuteAfterDelay(KezaViewConstants.SlideOverDelay, () => CenterColumns(targetLiveColumns, KezaViewConstants.NewColumnSlideOverTime));
			}
			else
			{
				// edge case: page margin is wider than window and app is resized such that "visibleRectXCenter"
				// is beyond document center (due to larger margin) ... make sure text is visible by adjusting horizontal offset
				CenterColumns(numLiveColumns, KezaViewConstants.CenterSlideOverTime);
			}

			isResizeTestPending = false;
		}

		protected void CenterColumns(int numColumns, int animationTime)
		{
			if (MasterKezaSheet == null)
				return;
			// E.g. width 2000, scale 1, column width 600 and three columns: center = 1000 - 300 =
			// 700 and offset = -600 + 700 = 100, so the columns span 100 to 1900. The Max keeps
			// the center no lower than minus half the left margin.
			float visibleRectXCenter = Math.Max(-MasterKezaSheet.MarginLeft / 2, (Width / Scale) / 2 - ColumnWidth / 2);
			int xOffsetForColumnCount = (int)((-ColumnWidth * (numColumns - 1)) / 2 + visibleRectXCenter);

			// The comparison uses the target, not the current offset, so a running animation to
			// the same place is not restarted.
			if (xOffsetForColumnCount != xOffsetDest)
			{
				AnimateXOffsetTo(xOffsetForColumnCount, animationTime);
			}
		}

		private int GetColumnNum(KezaSheet kezaSheet)
		{
			for (int c=0; c < kezaSheets.Length; c++)
			{
				if (kezaSheets[c] == kezaSheet)
					return c;
			}
			// -1 means the sheet is not in any column; SetNeedsDisplay then ignores the request.
			return -1;
		}

		public override void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect)
		{
			int columnNum = GetColumnNum(source);
			if (columnNum == -1)
				return;
			var canvasViews = columnsOfKezaCanvasViews[columnNum];
			foreach (int viewY in canvasViews.Keys)
			{
				SKRect viewRect = new SKRect(0, viewY, ColumnWidth, viewY + KezaViewConstants.MaxCanvasHeight);
				if (viewRect.IntersectsWith(dirtyRect))
				{
					// Moves the dirty rect into the view's own coordinates, e.g. for view 1000 a
					// dirty span of 1200 to 1300 becomes 200 to 300.
					SKRect translatedRect = new SKRect(dirtyRect.Left, dirtyRect.Top - viewY, dirtyRect.Right, dirtyRect.Bottom - viewY);
					canvasViews[viewY].SetNeedsDisplay(translatedRect);
				}
			}
		}
	}
}
