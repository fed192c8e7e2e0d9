/*
 * Lays out runs of styled text on a Skia canvas and paints them. Runs are created through Add, in
 * left-to-right order along each line, and each new run receives the run before it so the two are
 * linked. Each run's constructor measures its text box once and derives a larger OuterBounds,
 * which the manager's Draw tests against the dirty rectangle to decide what to repaint. All runs
 * share the manager's paints and change their colour, size, style and stroke while drawing, so
 * every drawing step sets the paint properties it needs before it uses them.
 */
using SkiaSharp;
using Svg.Skia;
using System.Collections.Generic;
using System.Linq;
using WelreLio.SkiaCommon;

namespace Keza.View
{
	public class VisibleTextSequenceManager
	{
		/// <summary>
		/// One laid-out run of a TextSequence. It keeps its measured box and links to its visible
		/// neighbours on the same line, so adjacent backgrounds can be merged into one shape.
		/// </summary>
		public class VisibleTextSequence
		{
			public readonly TextSequence TextSequence;

			/// <summary>
			/// Set only by the constructor of the following run, so it stays null until the next
			/// run on the line is created.
			/// </summary>
			public VisibleTextSequence NextVisibleInLine { get; private set; }

			public VisibleTextSequence PrevVisibleInLine { get; private set; }

			private readonly VisibleTextSequenceManager vtsm;

			/// <summary>
			/// Text box of the run: Top is the baseline minus the text size and Bottom is the
			/// baseline.
			/// </summary>
			private readonly SKRect bounds;

			/// <summary>
			/// Area used for dirty-rectangle tests. It starts as bounds and is then enlarged for
			/// images, headings and plain text.
			/// </summary>
			public readonly SKRect OuterBounds;

		    private readonly TextLine TextLine;

		    private float originY;

		    private float BaseLineY => bounds.Bottom;

		    public float Width => bounds.Width;

		    /// <summary>
		    /// A transparent background never merges. Two neighbours merge only when both have
		    /// exactly the same non-transparent colour.
		    /// </summary>
		    public bool NextBackgroundOnSameLineMatches => NextVisibleInLine != null && TextSequence.BackgroundColor.Alpha != 0 && NextVisibleInLine.TextSequence.BackgroundColor == TextSequence.BackgroundColor;

			/// <summary>
			/// Tells whether an earlier run has already painted this run's background as part of a
			/// merged shape. A run whose main drawing is skipped painted nothing itself, so the
			/// question is passed further back. Example: A, B and C are all red and B has empty
			/// text. C asks B, B is skipped, so B asks A; A is not skipped, so the answer is true.
			/// A's merged rectangle covered B and C.
			/// </summary>
			public bool PrevVisibleHandledBackgroundDrawing
			{
				get
				{
					if (PrevVisibleInLine == null || TextSequence.BackgroundColor.Alpha == 0 || PrevVisibleInLine.TextSequence.BackgroundColor != TextSequence.BackgroundColor)
					{
						return false;
					}
					if (PrevVisibleInLine.ShouldSkipMainDrawing)
					{
						return PrevVisibleInLine.PrevVisibleHandledBackgroundDrawing;
					}
					return true;
				}
			}

			/// <summary>
			/// The incoming y is the baseline. With y=100 and TextSize 20, bounds runs from 80 to
			/// 100. Linking to the previous run here is why runs must be created in line order.
			/// </summary>
			public VisibleTextSequence(VisibleTextSequenceManager visibleTextSequenceManager, TextSequence textSequence, float x, float y, TextLine textLine, bool waitForImagesToLoad, VisibleTextSequence prevVisibleInLine)
			{
				vtsm = visibleTextSequenceManager;
				TextSequence = textSequence;
				TextLine = textLine;

				PrevVisibleInLine = prevVisibleInLine;
			    if (PrevVisibleInLine != null)
			    {
			        PrevVisibleInLine.NextVisibleInLine = this;
			    }

				y -= textSequence.TextSize;
				originY = y;
				var width = vtsm.kezaSheet.MeasureText(textSequence, textLine);
				var height = textSequence.TextSize;
				bounds = new SKRect(x, y, x + width, y + height);
				OuterBounds = bounds;
				// An image that is not loaded is registered with the document, and loading starts
				// if needed. The callback tells the document when the load completes. With
				// waitForImagesToLoad the constructor blocks until the load task finishes.
				if (textSequence.IsImage)
				{
					if (!textSequence.Image.IsLoaded)
					{
						vtsm.kezaSheet.Document.TrackUnloadedImage (textSequence.Image, textSequence.Position);
						if (textSequence.Image.NeedsToBeLoaded)
						{
							var task = textSequence.Image.LoadAsync(() => 
								{
									vtsm.kezaSheet.Document.ImageLoaded(textSequence.Image);
								});
							if (waitForImagesToLoad)
							{
								task.Wait();
							}
						}
					}

				    // The image box keeps its bottom on the baseline and grows upward to the
				    // height the image reports for the truncated width. Example: a width of 200.7
				    // becomes 200, and a reported height of 150 puts Top at Bottom-150.
				    var scaledWidth = (int) bounds.Width;
					var scaledHeight = textSequence.Image.GetHeightForWidth (scaledWidth);
					OuterBounds = bounds;
					OuterBounds.Top = OuterBounds.Bottom - scaledHeight;
					// Default justification falls back to the preference. Center places the
					// truncated width around the box midpoint, so a width of 200.6 starts 0.3 to
					// the right. Right aligns the right edges. Right is then set again from Left.
					var justification = textLine.Justification;
					if (justification == Justification.Default)
					{
						justification = KezaPreferences.DefaultImageJustification;
					}
					switch (justification) 
					{
					case Justification.Left:
						OuterBounds.Left = OuterBounds.Left;
						break;
					case Justification.Center:
						OuterBounds.Left = OuterBounds.MidX - scaledWidth * 0.5f;
						break;
					case Justification.Right:
						OuterBounds.Left = OuterBounds.Right - scaledWidth;
						break;
					}

					OuterBounds.Right = OuterBounds.Left + scaledWidth;
				}
				else if (textSequence.IsHeading)
				{
					// Heading runs extend downward far enough to include the heading rule, so a
					// dirty rectangle that touches the rule still selects this run.
					OuterBounds.Bottom += (textSequence.TextSize * KezaViewConstants.HeadingLineBottomOffset) + KezaViewConstants.HeadingLineWidth;
				}
				else
				{
					// Plain text extends by a full text size below the baseline, which doubles the
					// tested height.
					OuterBounds.Bottom += textSequence.TextSize;
				}
			}

			/// <summary>
			/// Starting at this run, walks NextVisibleInLine while backgrounds match. It widens the
			/// rectangle to the last matching run's right edge, records the merged text range, and
			/// keeps the tallest text size. The vertical extent uses this run's baseline and the
			/// tallest size, padded on both sides, with extra padding at the bottom. Example: sizes
			/// 16 and 24 give maxHeight 24, so Top starts at baseline-24 before padding.
			/// </summary>
			private SKRect GetContiguousBackgroundRect(out Model.TextPosition start, out Model.TextPosition end)
			{
				var contiguousBackgroundBounds = new SKRect();
				contiguousBackgroundBounds.Left = bounds.Left;
				contiguousBackgroundBounds.Right = bounds.Right;
				start = TextSequence.Position;
				end = TextSequence.PositionEnd;
				var maxHeight = TextSequence.TextSize;

				var currentVisible = this;

				while (currentVisible.NextVisibleInLine != null && currentVisible.NextBackgroundOnSameLineMatches)
				{
					contiguousBackgroundBounds.Right = currentVisible.NextVisibleInLine.bounds.Right;
					end = currentVisible.NextVisibleInLine.TextSequence.PositionEnd;
					maxHeight = System.Math.Max(maxHeight, currentVisible.NextVisibleInLine.TextSequence.TextSize);
					currentVisible = currentVisible.NextVisibleInLine;
				}
				contiguousBackgroundBounds.Top = this.BaseLineY - maxHeight;
				contiguousBackgroundBounds.Bottom = this.BaseLineY;
				contiguousBackgroundBounds.Inflate(0, maxHeight * KezaViewConstants.OutlinedTextTopBottomPadding);
				contiguousBackgroundBounds.Bottom += maxHeight * KezaViewConstants.OutlinedTextBottomPadding;
				return contiguousBackgroundBounds;
			}

			/// <summary>
			/// Hidden system text and empty text skip the main drawing. Heading rules are still
			/// drawn for these runs.
			/// </summary>
			private bool ShouldSkipMainDrawing => (TextSequence.IsSystem && vtsm.kezaSheet.HideSystemText) || TextSequence.Text.Length == 0;

            /// <summary>
            /// Painting order: background, underline and strike, then one of the special kinds
            /// (rule, image, symbol, attribute, link, heading marker). Each special kind turns off
            /// plain text drawing. After that comes plain text, and finally heading rules. Heading
            /// rules are drawn even when the main drawing is skipped.
            /// </summary>
            public void Draw(SKCanvas canvas, Keza.Model.CursorState cursorState, ResizingState resizingState, bool isPlaceholderText)
			{
				var text = TextSequence.Text;
				var paint = vtsm.paint;
				var kezaSheet = vtsm.kezaSheet;

				// The whole line's horizontal extent, not the run's. Rules span the full line.
				var lineLeft = kezaSheet.GetStartingXForTextLine(TextLine, false);
				var lineRight = lineLeft + TextLine.ContainingWidth;

				// The blockquote indent narrows the horizontal rule span and the heading rules
				// below, also when the sequence's own drawing is skipped.
				if (TextLine.BlockquoteLevel > 0)
				{
					// Example: NormalTextSize 16 at level 2 removes 32 times the indent constant
					// from each side.
					float indent = kezaSheet.NormalTextSize * TextLine.BlockquoteLevel * KezaViewConstants.BlockquoteIndentSize;
					lineLeft += indent;
					lineRight -= indent;
				}

			    // PDF output is detected only by the presence of this canvas metadata.
			    bool isPdfOutput = canvas.GetMetadata(KezaViewConstants.IsPdfOutputMetadata) != null;

				if (!ShouldSkipMainDrawing)
				{				
					text = KezaUtilities.ProcessTabsIntoSpaces(text);

					bool drawNormal = true;

					paint.TextSize = TextSequence.TextSize;

					// When the chosen font lacks a real bold or italic face, the effect is
					// emulated through the paint.
					paint.Typeface = Type.TypefaceManager.Instance.GetTypeface(TextSequence, kezaSheet.UseFixedWidthFont, out _, out bool fakeBold, out bool fakeItalic);

					paint.FakeBoldText = fakeBold;
					paint.TextSkewX = fakeItalic ? KezaViewConstants.FakeItalicSkew : 0f;

					if (TextSequence.BackgroundColor.Alpha != 0 || TextSequence.BackgroundOutlineColor.Alpha != 0)
					{
						// Only the first run of a merged group paints the background shape. The
						// runs that follow it skip it.
						if (!PrevVisibleHandledBackgroundDrawing)
						{
							var contiguousBackgroundBounds = GetContiguousBackgroundRect (out Model.TextPosition backStart, out Model.TextPosition backEnd);

							// The corner radius scales with the padded height.
							var roundRadius = contiguousBackgroundBounds.Height * KezaViewConstants.OutlinedTextRoundRadius;
							var roundRect = new SKRoundRect(contiguousBackgroundBounds, roundRadius, roundRadius);
							if (TextSequence.BackgroundColor.Alpha > 0)
							{
								paint.Color = TextSequence.BackgroundColor;
								// A fully opaque background under part of the selection is split.
								// The parts outside the selection are painted opaque, and the
								// whole shape is then repainted at reduced alpha, so the selected
								// part shows lighter. A selection end that lies on another text
								// line (compared by EndPosition) is clamped to the shape's edge.
								if (TextSequence.BackgroundColor.Alpha == 255 && kezaSheet.CursorState.SelectionExists && kezaSheet.CursorState.Intersects(backStart, backEnd))
								{
									var selectionStartX = kezaSheet.GetPointFromTextPosition (kezaSheet.CursorState.SelectionStart, out float _, out float _, out float _, out float _, out TextLine selectionStartLine).X;
									if (selectionStartLine.EndPosition != TextLine.EndPosition)
									{
										selectionStartX = contiguousBackgroundBounds.Left;
									}
									var selectionEndX = kezaSheet.GetPointFromTextPosition (kezaSheet.CursorState.SelectionEnd, out float _, out float _, out float _, out float _, out TextLine selectionEndLine).X;
									if (selectionEndLine.EndPosition != TextLine.EndPosition)
									{
										selectionEndX = contiguousBackgroundBounds.Right;
									}

									// The part before the selection keeps its rounded left
									// corners. The square strip one radius wide at its right end
									// removes the rounding where it meets the selection.
									if (kezaSheet.CursorState.SelectionStart > backStart)
									{
										var preSelBounds = new SKRect (contiguousBackgroundBounds.Left, contiguousBackgroundBounds.Top, selectionStartX, contiguousBackgroundBounds.Bottom);
										var preSelRoundRect = new SKRoundRect(preSelBounds, roundRadius, roundRadius);
										canvas.DrawRoundRect (preSelRoundRect, paint);
										//now fill in the sides so we don't see the round bits
										preSelBounds.Left = preSelBounds.Right - roundRadius;
										canvas.DrawRect (preSelBounds, paint);
									}

									// Mirror of the step above: the part after the selection keeps
									// its rounded right corners and gets a squared left edge.
									if (kezaSheet.CursorState.SelectionEnd < backEnd)
									{
										var postSelBounds = new SKRect (selectionEndX, contiguousBackgroundBounds.Top, contiguousBackgroundBounds.Right, contiguousBackgroundBounds.Bottom);
										var postSelRoundRect = new SKRoundRect(postSelBounds, roundRadius, roundRadius);
										canvas.DrawRoundRect (postSelRoundRect, paint);
										//now fill in the sides so we don't see the round bits
										postSelBounds.Right = postSelBounds.Left + roundRadius;
										canvas.DrawRect (postSelBounds, paint);
									}

									var underRects = vtsm.kezaSheet.GetRectsCoveringRange (backStart, backEnd);

									//The following block fills in the bottom of the line - this is 
									//typically to remove a descender gap 
									var selectionSpanBottomBounds = new SKRect (
                                        System.Math.Max(selectionStartX, contiguousBackgroundBounds.Left),
                                        underRects.First().Bottom, 
                                        System.Math.Min(selectionEndX, contiguousBackgroundBounds.Right), 
                                        contiguousBackgroundBounds.Bottom);
									// The strip runs from the bottom of the first covering
									// rectangle down to the background bottom, across the selected
									// span. It is drawn only when it has positive width and
									// height.
									if (selectionSpanBottomBounds.Width > 0 && selectionSpanBottomBounds.Height > 0)
									{
                                        canvas.DrawRect(selectionSpanBottomBounds, paint);
									}

									// Alpha is scaled to 37 percent: 255 gives 94. The whole
									// rounded shape is painted over everything drawn so far.
									paint.Color = TextSequence.BackgroundColor.WithAlpha((byte)(TextSequence.BackgroundColor.Alpha * 0.37));
									canvas.DrawRoundRect(roundRect, paint);
								}
								else
								{
									canvas.DrawRoundRect(roundRect, paint);
								}
							}
							// Style is reset to Fill afterwards because the paint is shared with
							// the text drawing that follows.
							if (TextSequence.BackgroundOutlineColor.Alpha > 0)
							{
								paint.Color = TextSequence.BackgroundOutlineColor;
								paint.Style = SKPaintStyle.Stroke;
								paint.StrokeWidth = KezaViewConstants.BackgroundStrokeWidth;
								canvas.DrawRoundRect(roundRect, paint);
								paint.Style = SKPaintStyle.Fill;
							}
						}
					}
					paint.Color = TextSequence.TextColor;

					if (TextSequence.LineDecoration == TextSequence.TextLineDecoration.Underline || TextSequence.LineDecoration == TextSequence.TextLineDecoration.UnderlineAndStrike)
					{
						// Adding 0.5 before truncating rounds the offset to the nearest whole
						// pixel: 2.6 becomes 3.
						var distance = (int)((TextSequence.TextSize * KezaViewConstants.UnderlineDistance) + 0.5f);
						paint.StrokeWidth = TextSequence.TextSize * KezaViewConstants.UnderlineWidth;
						canvas.DrawLine (bounds.Left, bounds.Bottom + distance, bounds.Right, bounds.Bottom + distance, paint);
					}
					if (TextSequence.LineDecoration == TextSequence.TextLineDecoration.Strike || TextSequence.LineDecoration == TextSequence.TextLineDecoration.UnderlineAndStrike)
					{
						var distance = (int)((TextSequence.TextSize * KezaViewConstants.StrikeDistance) + 0.5f);
						paint.StrokeWidth = TextSequence.TextSize * KezaViewConstants.StrikeWidth;
						canvas.DrawLine (bounds.Left, bounds.Bottom + distance, bounds.Right, bounds.Bottom + distance, paint);
					}

					// The rule spans lineLeft to lineRight, which includes any blockquote indent,
					// not just this run's box.
					if (TextSequence.IsHorizonalRule)
					{
						drawNormal = false;
						var middleHeight = this.bounds.Bottom - TextSequence.TextSize * KezaViewConstants.HRuleLineOffset;
						paint.Color = vtsm.kezaColors.HRuleLine;
						paint.StrokeWidth = TextSequence.TextSize * KezaViewConstants.HRuleLineWidth;
						canvas.DrawLine (lineLeft, middleHeight, lineRight, middleHeight, paint);
					}
					if (TextSequence.IsImage)
					{
						drawNormal = false;
						// An image that is not loaded is shown as its outlined box with both
						// diagonals crossed.
						if (!TextSequence.Image.IsLoaded)
						{
							paint.Color = vtsm.kezaColors.ImagePlaceholder;
							paint.Style = SKPaintStyle.Stroke;
							paint.StrokeWidth = KezaViewConstants.ImagePlaceholderStrokeWidth;
							var imageBounds = OuterBounds;

							canvas.DrawRect (imageBounds, paint);
							canvas.DrawLine (imageBounds.Left, imageBounds.Top, imageBounds.Right, imageBounds.Bottom, paint);
							canvas.DrawLine (imageBounds.Left, imageBounds.Bottom, imageBounds.Right, imageBounds.Top, paint);
							paint.Style = SKPaintStyle.Fill;
						}
						else if (OuterBounds.Width > 0)
						{
							if (OuterBounds.Height > 0)
							{
								// The bitmap is requested at device pixel size. PDF output uses a
								// fixed factor of 4 in place of the view's scale.
								var skiaToLogicalScale = vtsm.kezaSheet.KezaWrapperView.SkiaToLogicalScale;
								if (isPdfOutput)
								{
									skiaToLogicalScale = 4;
								}
								// The image that is currently being resized by its own handle is
								// not drawn here.
								if (!resizingState.IsResizing || resizingState.SourceHandle.TextSequence != TextSequence)
								{

									var imageBounds = OuterBounds;
									if (TextSequence.Image.IsSvg)
									{
										var svg = TextSequence.Image.GetSvg(); 
										// The SVG is scaled uniformly by the width ratio and moved
										// to the box's top-left corner. Example: a 200-wide box
										// and a 100-wide cull rectangle give scale 2.
										var scale = imageBounds.Width / svg.Picture.CullRect.Width;
										var matrix = SKMatrix.CreateScale(scale, scale);
										matrix.TransX = imageBounds.Left;
										matrix.TransY = imageBounds.Top;

										canvas.DrawPicture(svg.Picture, ref matrix);
									}
									else
									{
										// The scaled bitmap is disposed right after it is drawn
										// into the logical box.
										using (var bmp = TextSequence.Image.GetScaledBitmap(imageBounds.Width * skiaToLogicalScale, imageBounds.Height * skiaToLogicalScale))
										{
											canvas.DrawBitmap (bmp, imageBounds);
										}
									}

									// The selection outline appears only when the selection covers
									// the whole run, and never in PDF output.
									if (!isPdfOutput && cursorState.SelectionStart <= TextSequence.Position && cursorState.SelectionEnd >= Model.TextPosition.FromPosition (TextSequence.Position, TextSequence.Text.Length))
									{
										kezaSheet.SelectionPaint.Style = SKPaintStyle.Stroke;
										kezaSheet.SelectionPaint.StrokeWidth = KezaViewConstants.ImageSelectionStrokeWidth;
										canvas.DrawRect (imageBounds, kezaSheet.SelectionPaint);
										kezaSheet.SelectionPaint.Style = SKPaintStyle.Fill;
									}
								}
							}
						}
						// Play overlay for linked video thumbnails. Coordinates are centred on the
						// image, with 200 units per image height. Even-odd filling turns the
						// triangle into a hole inside the disc. Example: a height of 100 gives
						// scale 0.5, so the radius of 35 becomes 17.5 pixels.
						if (KezaUtilities.IsYouTubeImageUrl (TextSequence.Image.ImageAddress) && TextSequence.IsLinkText)
						{
							using var videoOverlayPath = new SKPath() { FillType = SKPathFillType.EvenOdd };
							canvas.Save ();
							canvas.Translate (OuterBounds.MidX, OuterBounds.MidY);
							canvas.Scale (OuterBounds.Height / 200f);
							const float radius = 35f;
							const float lenX = 15f;
							const float lenY = 20f;
							videoOverlayPath.MoveTo (-lenX, -lenY);
							videoOverlayPath.LineTo (25f, 0);
							videoOverlayPath.LineTo (-lenX, lenY);
							videoOverlayPath.LineTo (-lenX, -lenY);
							videoOverlayPath.Close ();
							videoOverlayPath.AddOval (new SKRect (-radius, -radius, radius, radius), SKPathDirection.Clockwise);
							vtsm.shapeFillPaint.Color = vtsm.kezaColors.VideoOverlayFill;
							vtsm.videoOverlayStrokePaint.Color = vtsm.kezaColors.VideoOverlayStroke;
							canvas.DrawPath (videoOverlayPath, vtsm.shapeFillPaint);
							canvas.DrawPath (videoOverlayPath, vtsm.videoOverlayStrokePaint);
							canvas.Restore ();
						}
					}
					// Symbols use a 60-unit grid across the run width. "*" draws a filled dot, "-"
					// an outlined square, and "+" a filled square with a check mark in the page
					// colour. Corners are rounded only for PDF output or when the view scale is 2
					// or more.
					if (TextSequence.IsSymbols)
					{
						drawNormal = false;
						canvas.Save ();
						var translateY = bounds.Top + bounds.Height * KezaViewConstants.SymbolVerticalPlacement;
						canvas.Translate (bounds.MidX, translateY);
						canvas.Scale (bounds.Width / 60f);
						using var shapePath = new SKPath () { FillType = SKPathFillType.EvenOdd };
						if (text == "*")
						{
							shapePath.AddCircle (0, 0, 12, SKPathDirection.Clockwise);
							vtsm.shapeFillPaint.Color = TextSequence.TextColor;
							canvas.DrawPath (shapePath, vtsm.shapeFillPaint);
						}
						else if (text == "-" || text == "+")
						{
							const int size = 24;
							var roundingRadius = isPdfOutput || vtsm.kezaSheet.KezaWrapperView.SkiaToLogicalScale >= 2 ? 12 : 0;
							shapePath.AddRoundRect (new SKRect (-size, -size, size, size), roundingRadius, roundingRadius, SKPathDirection.Clockwise);
							vtsm.shapeStrokePaint.Color = TextSequence.TextColor;
							canvas.DrawPath (shapePath, vtsm.shapeStrokePaint);
							if (text == "+")
							{
								vtsm.shapeFillPaint.Color = TextSequence.TextColor;
								canvas.DrawPath (shapePath, vtsm.shapeFillPaint);
								shapePath.Reset ();
								shapePath.MoveTo (-15f, -1);
								shapePath.LineTo (-5, 9);
								shapePath.LineTo (15, -11);
								vtsm.checkStrokePaint.Color = vtsm.kezaColors.Page;
								canvas.DrawPath (shapePath, vtsm.checkStrokePaint);
							}
						}
						canvas.Restore ();
					}
					// Attribute markers use a 90-unit grid: a ring in the system text colour
					// around a 20-unit square in the parsed style colour.
					if (TextSequence.IsAttributes)
					{
						drawNormal = false;

						var styleInfo = Model.MarkdownParseUtilities.GetStyleInfo(TextSequence.ResourceText);
						canvas.Save();
						var translateY = bounds.Top + bounds.Height * KezaViewConstants.SymbolVerticalPlacement;
						canvas.Translate(bounds.MidX, translateY);
						canvas.Scale(bounds.Width / 90f);

						vtsm.attributeStrokePaint.Color = vtsm.kezaColors.SystemText;
						canvas.DrawCircle(0f, 0f, 37.5f, vtsm.attributeStrokePaint);

						vtsm.shapeFillPaint.Color = styleInfo.color;
						canvas.DrawRect(-10f, -10f, 20f, 20f, vtsm.shapeFillPaint);

						canvas.Restore();
					}
					// Link icons use an 80-unit grid. The base is an arrowhead. A plain link adds
					// a shaft, shifts the shape left by 15 and rotates it by 135 degrees. The
					// rounded square is added last, and even-odd filling cuts the arrow out of it.
					if (TextSequence.IsBrainLink || TextSequence.IsLink)
					{
						drawNormal = false;
						canvas.Save();
						var translateY = bounds.Top + bounds.Height * KezaViewConstants.SymbolVerticalPlacement;
						canvas.Translate(bounds.MidX, translateY);
						canvas.Scale(bounds.Width / 80f);
						using var shapePath = new SKPath() { FillType = SKPathFillType.EvenOdd };
						shapePath.MoveTo(7, -20);
						shapePath.LineTo (-13, 0);
						shapePath.LineTo(7, 20);
						if (!TextSequence.IsBrainLink)
						{
							shapePath.LineTo(7, 4);
							shapePath.LineTo(55, 4);
							shapePath.LineTo(55, -4);
							shapePath.LineTo(7, -4);
						}
						shapePath.LineTo(7, -20);
						shapePath.Close();
						if (!TextSequence.IsBrainLink)
						{
							var matrix = SKMatrix.CreateTranslation(-15, 0);
							shapePath.Transform(matrix);
							matrix = SKMatrix.CreateRotationDegrees(135);
							shapePath.Transform(matrix);
						}
						shapePath.AddRoundRect (new SKRoundRect (new SKRect (-32, -32, 32, 32), 15, 15), SKPathDirection.Clockwise);
						vtsm.shapeFillPaint.Color = vtsm.kezaColors.LinkIcon;
						canvas.DrawPath (shapePath, vtsm.shapeFillPaint);
						canvas.Restore ();
					}
					// Replaces the marker with a "#" at 0.85 of the text size, followed by a
					// raised digit giving the marker's character count. Example: "###" draws "#"
					// followed by a small "3".
					if (TextSequence.IsHeadingMarker)
					{
						drawNormal = false;
						text = "#";
						var useSuperscript = true;
						var fontSize = TextSequence.TextSize * 0.85f;
						paint.TextSize = fontSize;
						var hashWidth = paint.MeasureText("#");
						// Starting 1.85 hash widths from the right edge leaves room for the digit
						// after the hash.
						var X = bounds.Right - hashWidth * (useSuperscript ? 1.85f : 1.4f);
						var Y = 0f;
						paint.Color = TextSequence.TextColor;
						canvas.DrawText (text, X, bounds.Top + TextSequence.TextSize + Y, paint);
						if (useSuperscript)
						{
							text = TextSequence.Text.Length.ToString();
							fontSize = TextSequence.TextSize * 0.7f;
							Y = fontSize * KezaViewConstants.SuperscriptYAdjust;
							paint.TextSize = fontSize;
							canvas.DrawText (text, X + hashWidth, bounds.Top + fontSize + Y, paint);
						}
					}
					if (drawNormal)
					{
						// The offsets come in start/end pairs of character offsets. Each pair is
						// measured into x positions and gets one dashed line. The previous path
						// effect is restored before the text is drawn.
						if (TextSequence.MisspellingToggleOffsets != null)
						{
							var distance = (int)((TextSequence.TextSize * KezaViewConstants.MisspellingDistance) + 0.5f);
							paint.Color = vtsm.kezaColors.Misspelling;
							var thickness = TextSequence.TextSize * KezaViewConstants.MisspellingWidth;
							paint.StrokeWidth = thickness;
							var oldpathEffect = paint.PathEffect;
							using var dashEffect = SKPathEffect.CreateDash(new float[] { thickness * 1.5f, thickness }, 0);
							paint.PathEffect = dashEffect;
							for (var i = 0; i < TextSequence.MisspellingToggleOffsets.Count; i += 2)
							{
		                        var x1 = kezaSheet.MeasureText(TextSequence, TextLine, TextSequence.MisspellingToggleOffsets[i]);
		                        var x2 = kezaSheet.MeasureText(TextSequence, TextLine, TextSequence.MisspellingToggleOffsets[i + 1]);
								canvas.DrawLine (bounds.Left + x1, bounds.Bottom + distance, bounds.Left + x2, bounds.Bottom + distance, paint);
							}
							paint.PathEffect = oldpathEffect;
						}
						// Emoji are shifted by their size modifier. Example: modifier 1.25 and
						// size 20 give 20*0.25*0.4 = 2. For non-system text, subscript or
						// superscript replaces that shift.
						var translateY = 0f;
						if (TextSequence.IsEmoji)
						{
							translateY = TextSequence.TextSize * (KezaPreferences.EmojiHeightModifier - 1) * 0.4f;
						}
						if (!TextSequence.IsSystem)
						{
							if (TextSequence.IsSubscript)
							{
								translateY = TextSequence.TextSize * KezaViewConstants.SubscriptYAdjust;
							}
							else if (TextSequence.IsSuperscript)
							{
								translateY = TextSequence.TextSize * KezaViewConstants.SuperscriptYAdjust;
							}
						}
						paint.Color = isPlaceholderText ? TextSequence.TextColor.WithAlpha(KezaViewConstants.PlaceholderTextAlpha) : TextSequence.TextColor;
						if (TextSequence.IsEmoji)
						{
							paint.TextSize *= KezaPreferences.EmojiHeightModifier;
						}
						// PDF output draws emoji as an image.
						if (TextSequence.IsEmoji && isPdfOutput)
						{
							canvas.DrawTextAsImage(text, bounds.Left + TextSequence.SidePadding, bounds.Top + TextSequence.TextSize + translateY, paint);
						}
						else
						{
							// bounds.Top plus TextSize is the baseline, so only translateY moves
							// the text vertically.
							canvas.DrawText(text, bounds.Left + TextSequence.SidePadding, bounds.Top + TextSequence.TextSize + translateY, paint);
						}
					}
				}

				// Applies to Heading1 through Heading4 by enum order. It runs whether or not the
				// main drawing was skipped.
				if (TextLine.ParagraphType >= ParagraphType.Heading1 && TextLine.ParagraphType <= ParagraphType.Heading4)
				{
					//Heading lines and rules
					if (IsLastSequenceInLogicalLine || IsFirstSequenceInLogicalLine)
					{
                        paint.Color = vtsm.kezaColors.HeadingLine;
						var size = TextSequence.TextSize;
                        paint.StrokeWidth = size * KezaViewConstants.HeadingLineWidth;
                        var headingLinesType = kezaSheet.GetHeadingLinesType(TextLine.ParagraphType);
						if (IsLastSequenceInLogicalLine)
						{
							//find biggest text in the line and use that to determine the height for the heading underline
							var currentSequence = TextSequence.PrevSequence;
							while (currentSequence != null)
							{
								size = System.Math.Max (size, currentSequence.TextSize);
								currentSequence = currentSequence.PrevSequence;
							}
                            if (headingLinesType == HeadingLinesType.Both || headingLinesType == HeadingLinesType.Bottom)
                            {
                                // Rounding to a whole pixel and adding 0.5 puts the line on the
                                // pixel grid.
                                var offsetY = (float)System.Math.Round(bounds.Bottom + (size * KezaViewConstants.HeadingLineBottomOffset)) + 0.5f;
								canvas.DrawLine(lineLeft, offsetY, lineRight, offsetY, this.vtsm.paint);
							}
						}
						if (IsFirstSequenceInLogicalLine)
						{
                            if (headingLinesType == HeadingLinesType.Both || headingLinesType == HeadingLinesType.Top)
                            {
                                // When the run is both first and last, size here is already the
                                // tallest size found by the loop above.
                                var offsetY = (float)System.Math.Round(bounds.Bottom - (size * KezaViewConstants.CapHeightFactor) - (size * KezaViewConstants.HeadingLineTopOffset)) + 0.5f;
                                canvas.DrawLine(lineLeft, offsetY, lineRight, offsetY, this.vtsm.paint);
                            }
						}
					}
				}
			}

			/// <summary>
			/// Fills OuterBounds with a translucent green to show the run's tested area.
			/// </summary>
			private void DrawBoundsDebugRect(SKCanvas canvas)
			{
				vtsm.paint.Color = new SKColor (0, 100, 0, 0x40);
				canvas.DrawRect(OuterBounds, vtsm.paint);
			}

            /// <summary>
            /// First and last are decided by the TextSequence links of the logical line, not by
            /// visible neighbours.
            /// </summary>
            private bool IsLastSequenceInLogicalLine => TextSequence.NextSequence == null;

            private bool IsFirstSequenceInLogicalLine => TextSequence.PrevSequence == null;
		}

		private KezaSheet kezaSheet;

        private KezaColors kezaColors => kezaSheet.KezaColors;

        /// <summary>
        /// Runs in the order Add received them. Draw paints them in this order, so later runs cover
        /// earlier ones.
        /// </summary>
        private List<VisibleTextSequence> visibles = new List<VisibleTextSequence> ();

		/// <summary>
		/// Shared by every run for text, backgrounds, decorations and heading rules.
		/// </summary>
		private SKPaint paint = new SKPaint() { SubpixelText = true, IsAntialias = true };

		/// <summary>
		/// Created once in the constructor. Runs set only their colours at draw time.
		/// </summary>
		private SKPaint shapeFillPaint, shapeStrokePaint, checkStrokePaint, attributeStrokePaint, videoOverlayStrokePaint;

		public VisibleTextSequenceManager (KezaSheet kezaSheet)
		{
			this.kezaSheet = kezaSheet;
			shapeFillPaint = new SKPaint() { IsAntialias = true, Style = SKPaintStyle.Fill };
			shapeStrokePaint = new SKPaint() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.ShapeStrokeWidth };
			checkStrokePaint = new SKPaint() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, StrokeWidth = KezaViewConstants.CheckStrokeWidth };
			attributeStrokePaint = new SKPaint() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.AttributeStrokeWidth };
			videoOverlayStrokePaint = new SKPaint() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.VideoOverlayStrokeWidth };
		}

		public void Clear ()
		{
			// Only the list is emptied. Runs already created keep their links to each other.
			visibles.Clear ();
		}

		/// <summary>
		/// Pass null as prevVisible for the first run on a line. Otherwise pass the run returned by
		/// the previous call.
		/// </summary>
		public VisibleTextSequence Add (TextSequence textSequence, float x, float y, TextLine textLine, bool waitForImagesToLoad, VisibleTextSequence prevVisible)
		{
			var visible = new VisibleTextSequence (this, textSequence, x, y, textLine, waitForImagesToLoad, prevVisible);
			visibles.Add (visible);
			return visible;
		}

        /// <summary>
        /// Draws nothing for a layer on top of the cursor. Otherwise it draws only the runs whose
        /// OuterBounds intersects the dirty rectangle.
        /// </summary>
        public void Draw(SKCanvas canvas, SKRect dirtyRect, bool isLayerOnTopOfCursor, Keza.Model.CursorState cursorState, ResizingState resizingState, bool isPlaceholderText)
		{
			if (isLayerOnTopOfCursor)
			{
				return;
			}
			foreach (var visible in visibles)
			{
				if (visible.OuterBounds.IntersectsWith(dirtyRect))
				{
					visible.Draw(canvas, cursorState, resizingState, isPlaceholderText);
				}
			}
		}
	}
}
