/*
 * Renders a Document offscreen, with no interactive editor. The organizer holds theme, colors,
 * typeface, zoom and font settings. UsingKezaSheet builds a temporary KezaSheet from those
 * settings, waits until the sheet's background height caching ends, hands the sheet to a callback
 * and then disposes it. SaveToPdf takes that path on a pool thread and slices the sheet into
 * fixed-size PDF pages, while RemoveFormatting takes it on the caller's thread with zero margins
 * and a 5000-unit width. The constructor applies a print-adjusted default theme before it creates
 * the wrapper view, and the editor toggles for cursor, system text and spellcheck are pinned to
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Keza.Model;
using Keza.Type;
using SkiaSharp;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;

namespace Keza.View
{
	// Not used for interactive editor...
	public class OffscreenKezaOrganizer : IKezaOrganizer
	{
		private static readonly ILogger logger = LogManager.GetLogger("Keza.View." + nameof(OffscreenKezaOrganizer));
		
		/// <summary>
		/// Created once in the constructor around this organizer and passed to every sheet that
		/// UsingKezaSheet builds.
		/// </summary>
		private IKezaWrapperView KezaWrapperView;
		/// <summary>
		/// Replaced as a whole by ReapplyTheme. Each new sheet receives it in its constructor and
		/// again after margins and width are set.
		/// </summary>
		public ViewTypefaceInfo ViewTypefaceInfo;

		private bool useFixedWidthFont;

		/// <summary>
		/// Rebuilt by ReapplyTheme on every theme change and exposed read-only through KezaColors.
		/// </summary>
		protected KezaColors kezaColors = new KezaColors();
		/// <summary>
		/// Drives NormalFontSize: 75 gives 75 * 14.5 / 100 = 10.875.
		/// </summary>
		private int zoomLevel = 75;
		/// <summary>
		/// Only changed through the Scale setter, which keeps it at multiples of 0.02.
		/// </summary>
		private float scale = 1;

		private float lineSpacing = KezaPreferences.DefaultLineSpacing;

		public Theme CurrentTheme {get; private set;} = new Theme();
		
		/// <summary>
		/// Taken from the current theme in ReapplyTheme. Paragraph types missing from it fall back
		/// to HeadingLinesType.None in GetHeadingLinesType.
		/// </summary>
		private Dictionary<ParagraphType, HeadingLinesType> HeadingLinesTypeDict = new Dictionary<ParagraphType, HeadingLinesType>();
		/// <summary>
		/// Taken from the current theme in ReapplyTheme. Paragraph types missing from it fall back
		/// to Justification.Default in GetJustification.
		/// </summary>
		private Dictionary<ParagraphType, Justification> JustificationDict = new Dictionary<ParagraphType, Justification>();
		
		public OffscreenKezaOrganizer(Document document)
		{
			this.Document = document;
			
			// A null theme means the default Theme, converted for print. This call sets kezaColors
			// and ViewTypefaceInfo before the wrapper view below is created.
			this.SetTheme(null, setBlackOnWhitePage: true);
			
			this.KezaWrapperView = new OffscreenKezaWrapperView(this);
		}

		public KezaColors KezaColors => this.kezaColors;

		private void UsingKezaSheet(int marginLeft, int marginRight, int width, Action<KezaSheet> callback)
		{
			// The sheet is disposed as soon as the callback returns, so the callback must finish
			// all its work with it synchronously and must not keep a reference.
			using (var kezaSheet = new KezaSheet(this, this.KezaWrapperView, this.Document, null, this.ViewTypefaceInfo, true))
			{
				//Need to pause calculation of height while changing twice...
				kezaSheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = true;
				
				// The top margin is the sheet's own normal line spacing and the bottom margin is
				// zero. The pause flag lets margins and width change together before any height is
				// computed.
				kezaSheet.SetMargins(marginLeft, marginRight, kezaSheet.NormalLineSpacing, 0);
				kezaSheet.SetWidth(width);
				kezaSheet.Init();
				
				// Values are copied into the sheet when it is created, so changing the organizer
				// later does not reach a sheet that is already in use.
				kezaSheet.UseFixedWidthFont = this.UseFixedWidthFont;
				kezaSheet.ZoomLevel = this.ZoomLevel;
				kezaSheet.ViewTypefaceInfo = this.ViewTypefaceInfo;
				kezaSheet.Scale = this.Scale;
				kezaSheet.FadeIn(0);
				
				kezaSheet.HideSystemText = true;
				
				kezaSheet.HideCursor = true;
				kezaSheet.HideSheetEdges = true;
				
				// Clearing the pause lets the height calculation start, and the loop below waits
				// for it to finish.
				kezaSheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = false;

				var start = DateTime.UtcNow;

				// Counts sleeps only so that the progress log is throttled.
				int waitCounter = 0;
				
				//Need to wait for enough time to calculate the content height at the specifed width/margins...
				do
				{
					// This is a polling wait with no timeout, so it blocks the calling thread for
					// as long as caching runs. The cache marks its pass as running before the pass
					// starts, so the wait can't end before the pass has begun.
					Thread.Sleep(20);

					waitCounter++;
					
					// Logs on every tenth sleep, so at least 200 ms apart, with the total seconds
					// since the wait began. The counter then resets.
					if (waitCounter > 9)
					{
						waitCounter = 0;
						var seconds = (DateTime.UtcNow - start) .TotalSeconds;
						logger.Info(LogMessage.Create("Waiting for BackgroundHeightCaching to finish (" + seconds.ToString("N1") + " seconds ellapsed).", Array.Empty<object>()), 66);
					}
				} while (kezaSheet.IsBackgroundHeightCaching);

				// Runs on the thread that called UsingKezaSheet, only after caching has finished
				// and while the sheet is still alive.
				callback.Invoke(kezaSheet);
			}
		}
		
		/// <summary>
		/// Renders on a pool thread and returns at once. Progress reports the pages written so far
		/// and a fraction of total height, ending with 1 when the sheet says the end was reached.
		/// Any exception is logged and swallowed, so finishedCallback is not invoked on failure and
		/// the caller must not wait on it alone.
		/// </summary>
		public void SaveToPdf(string path, int pointWidth, int pointHeight, Action<int, float> progressCallback, Action finishedCallback)
		{
			System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					// The sheet is laid out with the print margins and the page width in points,
					// so line breaks match the PDF page.
					this.UsingKezaSheet(KezaPreferences.PrintMarginLeft, KezaPreferences.PrintMarginRight, pointWidth, kezaSheet =>
					{
						var pdfMetadata = new SKDocumentPdfMetadata(KezaPreferences.PdfRasterDpi)
						{
							Title = Path.GetFileName(this.Document.DocumentPath),
							Creator = "KezaEdit",
						};
					
						using (var document = SKDocument.CreatePdf(path, pdfMetadata))
						{
							// The sheet y coordinate at which the next page's content starts.
							var pointY = 0f;
							int pageCount = 0;
							using SKPaint backgroundPaint = new SKPaint() {Color = this.CurrentTheme.BackgroundColor};
							// The page cap bounds the output even when height keeps growing. A
							// TotalHeight of zero produces no pages, but finishedCallback still
							// runs.
							while (pointY < kezaSheet.TotalHeight && pageCount < KezaViewConstants.MaxPagesToOutput)
							{
								var startY = pointY;
								bool reachedEnd;
								
								using (var canvas = document.BeginPage(pointWidth, pointHeight))
								{
									// The whole page, margins included, is filled with the theme
									// background before any text is drawn.
									canvas.DrawRect(0, 0, pointWidth, pointHeight, backgroundPaint);
	
									canvas.SetMetadata(KezaViewConstants.IsPdfOutputMetadata, "true");
									// Shifts the canvas so that sheet coordinate pointY lands at
									// the top print margin. For example, with pointY 700 and a top
									// margin of 36, sheet y 700 is drawn at page y 36.
									canvas.Translate(0, -pointY + KezaPreferences.PrintMarginTop);
	
									// The slice is the page height minus both print margins. With
									// a 792-point page and margins of 36 and 36, the slice runs
									// from pointY to pointY + 720.
									var visibleRect = new SKRect(0, pointY, pointWidth, pointY + pointHeight - (KezaPreferences.PrintMarginBottom + KezaPreferences.PrintMarginTop));
									// Draw returns the sheet y where the next page should begin,
									// which becomes the new pointY. reachedEnd reports whether the
									// content finished on this page.
									pointY = kezaSheet.Draw(canvas, visibleRect, true, true, KezaPreferences.EnableWidowAndOrphanProtection, KezaPreferences.EnableOrphanHeaderProtection, out reachedEnd);
	
									document.EndPage();
								}
								
								pageCount++;

								// Once the end is reached, progress is reported as 1 and the loop
								// stops, even if pointY is still below TotalHeight.
								if (reachedEnd)
								{
									progressCallback?.Invoke(pageCount, 1);
									break;
								}
								else
								{
									// Reports the fraction of height done so far. For example,
									// pointY 1440 with TotalHeight 4800 reports 0.3.
									progressCallback?.Invoke(pageCount, pointY / kezaSheet.TotalHeight);
								}
								
								// A page must move pointY forward by at least 10 units. For
								// example, startY 1440 with a returned pointY of 1445 stops output
								// after this page.
								if (pointY < startY + 10)
								{
									//Emergency break to stop page-counting in place...
									logger.Error(LogMessage.Create($"Stopping output at {pageCount} due to failure to advance Y ({pointY} is too close to {startY})", Array.Empty<object>()), 111);
									break;
								}
							}

							// Closing finishes the PDF file before the using block disposes the
							// document.
							document.Close();
						}

						// Runs only after the PDF is closed, still inside the sheet callback and
						// still on the pool thread.
						if (finishedCallback != null) finishedCallback();
					});
				}
				catch (Exception e)
				{
					// Catches failures in sheet setup, PDF writing and both callbacks. Progress
					// may already have been reported for some pages before the failure.
					logger.Error(LogMessage.Create($"Exception while attempting to print: {e}", Array.Empty<object>()), 120);
				}
			});
		}


		public Document Document {get; private set;}
		protected virtual KezaSheet MasterKezaSheet => throw new NotImplementedException();
		protected virtual KezaSheet ActiveKezaSheet => throw new NotImplementedException();

		public int ZoomLevel
		{
			get => this.zoomLevel;

			set
			{
				// The value is stored first and then passed to the overridable hook.
				this.zoomLevel = value;
				this.OnZoomLevelSet(value);
			}
		}
		
		public float NormalFontSize
		{
			// Converts zoom percent to a point size, with 100 mapping to 14.5. For example, zoom
			// 75 gives 10.875.
			get => this.ZoomLevel * 14.5f / 100;
			set
			{
				// The inverse of the getter, rounded to a whole percent. For example, 12 gives 12
				// * 100 / 14.5 = 82.76, which rounds to zoom 83. Reading the value back then gives
				// 12.035, not 12.
				this.ZoomLevel = (int)Math.Round(value * 100 / 14.5f);
			}
		}

		protected virtual void OnZoomLevelSet(int value)
		{
			
		}

		public bool UseFixedWidthFont
		{
			get => this.useFixedWidthFont;
			set
			{
				this.useFixedWidthFont = value;
				this.OnUseFixedWidthFontSet(value);
			}
		}

		/// <summary>
		/// Always true. Setting true is accepted and does nothing, while setting false throws
		/// NotSupportedException.
		/// </summary>
		public bool HideSystemText
		{
			get => true;
			set
			{
				if (!value) throw new NotSupportedException();
			}
		}

		protected virtual void OnUseFixedWidthFontSet(bool value)
		{
		}

		public event EventHandler<CursorStateChangedEventArgs> OnCursorStateChanged;
		
		protected virtual void OnFontFamilySet(string value)
		{
		}

		public event EventHandler GotFocus;
		public event EventHandler LostFocus;

		protected virtual void OnHideSystemTextSet(bool value)
		{
		}

		public event EventHandler<AddedLocalImageAssetEventArgs> AddedLocalImageAsset;

		public float Scale
		{
			get => this.scale;
			protected set
			{
				//We round the scale factor to increments of 0.02, since that's also the zoom steps. This way we avoid (more) rounding errors when getting widths...
				float roundedValue = (float)Math.Round(value * 50) / 50;

				// For example, 1.013 becomes 50.65 * 1/50 rounded, that is 51 / 50 = 1.02. A value
				// that rounds to the current scale leaves it unchanged.
				if (this.scale == roundedValue)
				{
					return;
				}

				this.scale = roundedValue;
			}
		}

		public int NormalRowHeight => throw new NotImplementedException();

		public void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect)
		{
		}

		public CursorState CursorState => throw new NotImplementedException();

		public int SearchResultCount => throw new NotImplementedException();
		public bool IsSearchActive => throw new NotImplementedException();
		
		public void MaybeScrollBasedOnCursorLocation()
		{
		}

		/// <summary>
		/// Always true. Only false is rejected, with NotSupportedException.
		/// </summary>
		public bool HideCursor
		{
			get => true;
			set
			{
				if (!value) throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Always false. Only true is rejected, with NotSupportedException.
		/// </summary>
		public bool IsSpellcheckEnabled
		{
			get => false;
			set
			{
				if (value) throw new NotSupportedException();
			}
		}

		public void TabKeyPressed(bool leftward)
		{
			throw new NotImplementedException();
		}

		public void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType)
		{
			throw new NotImplementedException();
		}

		public void BoundsChanged(float x, float y)
		{
			throw new NotImplementedException();
		}

		public void CursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
		{
			throw new NotImplementedException();
		}

		public void DeleteNextToCursor(bool leftward, bool deleteWord)
		{
			throw new NotImplementedException();
		}

		public SKRect GetCharacterRect(TextPosition position)
		{
			throw new NotImplementedException();
		}

		public List<SKRect> GetSheetRects()
		{
			throw new NotImplementedException();
		}

		public TextPosition GetTextPositionAtPoint(SKPoint point)
		{
			throw new NotImplementedException();
		}

		public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end)
		{
			throw new NotImplementedException();
		}

		public void InsertTextReplacingSelection(string text)
		{
			throw new NotImplementedException();
		}

		public bool LoadFile(string path)
		{
			throw new NotImplementedException();
		}

		public void MarkText(TextPosition start, TextPosition end)
		{
			throw new NotImplementedException();
		}

		public void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
		{
			throw new NotImplementedException();
		}

		public void SelectAdjacentText()
		{
			throw new NotImplementedException();
		}

		public void TransposeAdjacentCharacters()
		{
			throw new NotImplementedException();
		}

		public void TryCenterSelectionInView(float height)
		{
			throw new NotImplementedException();
		}

		public bool OnLinkClicked(string link)
		{
			throw new NotImplementedException();
		}

		public void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd,
			bool interactiveControlsOnly, out bool didActionResult)
		{
			throw new NotImplementedException();
		}

		public void OnPointerUp(float x, float y)
		{
			throw new NotImplementedException();
		}

		public void OnResized(int width, int height)
		{
			throw new NotImplementedException();
		}

		public void OnSuperviewResized(int width, int height)
		{
			throw new NotImplementedException();
		}

		public void Paste(string text, bool plainTextOnly)
		{
			throw new NotImplementedException();
		}

		public void Paste(SKBitmap bitmap)
		{
			throw new NotImplementedException();
		}

		public void PerformRedo()
		{
			throw new NotImplementedException();
		}

		public void PerformUndo()
		{
			throw new NotImplementedException();
		}

		public void RemoveFormattingFromSelection()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Blocks the calling thread until the temporary sheet has finished height caching, then
		/// removes formatting from this organizer's Document in that range. The wide width and zero
		/// margins only serve to lay the text out.
		/// </summary>
		public void RemoveFormatting(TextPosition start, TextPosition end)
		{
			this.UsingKezaSheet(0, 0, 5000, kezaSheet =>
			{
				kezaSheet.RemoveFormatting(start, end);
			});
		}

		public bool SaveFile(string path)
		{
			throw new NotImplementedException();
		}

		public void ScrollByPage(float pageCount)
		{
			throw new NotImplementedException();
		}

		public void SetSelection(TextPosition start, TextPosition end, bool shouldAnimate)
		{
			throw new NotImplementedException();
		}

		public void SetSelectionJustification(Justification newJustification)
		{
			throw new NotImplementedException();
		}

		public void SwitchSelectionJustification()
		{
			throw new NotImplementedException();
		}

		public void UnmarkText()
		{
			throw new NotImplementedException();
		}

		public void ClearSearch()
		{
			throw new NotImplementedException();
		}

		public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly)
		{
			throw new NotImplementedException();
		}

		public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive)
		{
			throw new NotImplementedException();
		}

		public void OnPointerDrag(float x, float y)
		{
			throw new NotImplementedException();
		}

		public void ConfigureForReadonlyMarkdown()
		{
			throw new NotImplementedException();
		}

		bool IKezaOrganizer.HasKeyboardFocus_Internal
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}

		/// <summary>
		/// Reads as false, but any assignment throws, including false.
		/// </summary>
		public bool DisableWordWrap
		{
			get => false;
			set => throw new NotImplementedException();
		}

		public bool IsSearchResultSelected => throw new NotImplementedException();

		public string DefaultFontFamily
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}

		public void SetInitialDocumentHeight()
		{
		}

		public void SetNeedsDisplay()
		{
		}

		public void SetCursorState(CursorState cursorState, bool shouldAnimate)
		{
			throw new NotImplementedException();
		}

		public void SelectSearch(SearchDirection direction)
		{
			throw new NotImplementedException();
		}

		public void ReplaceSelectedSearchResult(string replacementText)
		{
			throw new NotImplementedException();
		}

		public void ReplaceAllSearchResults(string replacementText)
		{
			throw new NotImplementedException();
		}

		public void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
		{
			throw new NotImplementedException();
		}

		public void SetTopLevelStyle(ParagraphType paragraphType)
		{
			throw new NotImplementedException();
		}

		public void SetMargins(int left, int right, int top, int bottom)
		{
			throw new NotImplementedException();
		}

		public void GetLinkAt(TextPosition position, out string name, out string address)
		{
			throw new NotImplementedException();
		}

		public void ReplaceLinkAt(TextPosition position, string name, string address)
		{
			throw new NotImplementedException();
		}

		public bool CanInsertLinkAt(TextPosition start, TextPosition end)
		{
			throw new NotImplementedException();
		}

		public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address)
		{
			throw new NotImplementedException();
		}

		public void ChangeIndent(int delta)
		{
			throw new NotImplementedException();
		}

		public void ApplyColorToSelection(SKColor color)
		{
			throw new NotImplementedException();
		}

		public void ApplyBackgroundColorToSelection(SKColor color)
		{
			throw new NotImplementedException();
		}

		public void RemoveColorFromSelection()
		{
			throw new NotImplementedException();
		}

		public void RemoveBackgroundColorFromSelection()
		{
			throw new NotImplementedException();
		}

		public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll)
		{
			throw new NotImplementedException();
		}

		public void PasteHtml(string text)
		{
			throw new NotImplementedException();
		}

		public void RefreshVisibleLines()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Starts at the preference default, and the setter stores any value without checks.
		/// </summary>
		public float LineSpacing
		{
			get => this.lineSpacing;
			set => this.lineSpacing = value;
		}

		public bool DisableLineHighlightOnHover
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}

		public bool AlwaysShowArrowCursor
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}

		public string SavePastedImagesTo
		{
			get => throw new NotImplementedException();
			set => throw new NotImplementedException();
		}

		/// <summary>
		/// The print adjustment is applied to the result of Clone rather than to the theme object
		/// passed in. When setBlackOnWhitePage is false, the given theme is used as it is.
		/// </summary>
		public void SetTheme(Theme theme, bool setBlackOnWhitePage)
		{
			this.CurrentTheme = theme ?? new Theme();

			if (setBlackOnWhitePage)
			{
				this.CurrentTheme = this.CurrentTheme.Clone();
				this.CurrentTheme.ModifyColorsForPrint();
			}
			
			// Rebuilds colors, typeface info and the heading and justification tables from
			// CurrentTheme.
			this.ReapplyTheme();
		}
		
		/// <summary>
		/// Builds new colors and typeface info from defaults, which are the default variable-width
		/// family at normal weight. It lets the theme override them when one is set and assigns
		/// both fields at the end, so the earlier values stay in place until the rebuild is
		/// complete.
		/// </summary>
		public void ReapplyTheme()
		{
			var theme = this.CurrentTheme;
			
			var kezaColors = new KezaColors();
			var viewTypefaceInfo = new ViewTypefaceInfo(TypefaceManager.Instance.DefaultVariableWidthFontFamily, KezaViewConstants.NormalLineWeight);
			
			if (theme != null)
			{
				theme.ApplyTo(kezaColors);
								
				// A page color whose Brightness exceeds 128 is replaced by pure white, while
				// darker page colors keep the theme's value.
				if (kezaColors.Page.Brightness() > 128)
				{
					kezaColors.Page = new SKColor(255, 255, 255);
				
					this.kezaColors = kezaColors;
				}
				
				// Both tables are taken from the theme as it is now and are used by
				// GetHeadingLinesType and GetJustification.
				this.HeadingLinesTypeDict = theme.HeadingLinesTypeDict;
				this.JustificationDict = theme.JustificationDict;

				viewTypefaceInfo.ApplyTheme(theme);
			}
			
			this.kezaColors = kezaColors;
			this.ViewTypefaceInfo = viewTypefaceInfo;
		}

		/// <summary>
		/// Returns the theme's entry for the paragraph type, or HeadingLinesType.None when the
		/// theme has none.
		/// </summary>
		public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType)
		{
			if (this.HeadingLinesTypeDict.ContainsKey(paragraphType))
			{
				return this.HeadingLinesTypeDict[paragraphType];
			}
			
			return HeadingLinesType.None;
		}

		/// <summary>
		/// Returns the theme's entry for the paragraph type, or Justification.Default when the
		/// theme has none.
		/// </summary>
		public Justification GetJustification(ParagraphType paragraphType)
		{
			if (this.JustificationDict.ContainsKey(paragraphType))
			{
				return this.JustificationDict[paragraphType];
			}
			
			return Justification.Default;
		}

		public void OnAddedLocalImageAsset(string absolutePath)
		{
			throw new NotImplementedException();
		}

		public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition)
		{
			throw new NotImplementedException();
		}

		public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition)
		{
			throw new NotImplementedException();
		}

		public SKRect GetCursorRectFromTextPosition(TextPosition textPosition)
		{
			throw new NotImplementedException();
		}

		public void ShowAnalogCursorAt(SKPoint point)
		{
			throw new NotImplementedException();
		}

		public void HideAnalogCursor()
		{
			throw new NotImplementedException();
		}

		public void ApplyFontFamilyToSelection(string fontFamily)
		{
			throw new NotImplementedException();
		}

		public void ApplyFontSizeToSelection(string fontSize)
		{
			throw new NotImplementedException();
		}

		public void RemoveFontFamilyFromSelection()
		{
			throw new NotImplementedException();
		}

		public void RemoveFontSizeFromSelection()
		{
			throw new NotImplementedException();
		}

		public SKColor GetBackgroundColorAtPosition(TextPosition pos)
		{
			throw new NotImplementedException();
		}

		public SKColor GetColorAtPosition(TextPosition pos)
		{
			throw new NotImplementedException();
		}

		public string GetFontFamilyAtPosition(TextPosition pos)
		{
			throw new NotImplementedException();
		}

		public float GetTextEmSizeAtPosition(TextPosition pos)
		{
			throw new NotImplementedException();
		}

		public bool IsSpellcheckCorrectionAvailable(string word)
		{
			throw new NotImplementedException();
		}
	}


}
