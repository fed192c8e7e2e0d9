/*
 * Collects rectangles for code paragraphs and table cells during layout, then paints their fills
 * and outlines. Draw reads the current kezaColors each time it runs, so a colour change takes
 * effect on the next draw. Clear discards the areas before they are added again.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Keza.View
{
    public class BackgroundAreaManager
    {
        /// <summary>
        /// Only one of the two type fields is set per area; the other keeps its default value.
        /// </summary>
        public struct BackgroundArea
        {
            public ParagraphType ParagraphType;
            public TableCellType TableCellType;
            public SKRect Rect;
        }

        public KezaColors kezaColors;

        private List<BackgroundArea> areas = new List<BackgroundArea>();
        /// <summary>
        /// The fill and stroke paints are reused for every area and recoloured inside Draw.
        /// </summary>
        private SKPaint fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        private SKPaint strokePaint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = KezaViewConstants.BackgroundStrokeWidth };
        private SKPaint debugPaint = new SKPaint { IsAntialias = true, Color = new SKColor(255, 0, 0) };

        public BackgroundAreaManager(KezaColors kezaColors)
        {
            this.kezaColors = kezaColors;
        }

        public void Clear()
        {
            areas.Clear();
        }

        public void AddBackgroundArea(SKRect rect, ParagraphType paragraphType)
        {
            var area = new BackgroundArea();
            area.ParagraphType = paragraphType;
            area.Rect = rect;

            areas.Add(area);
        }

        public void AddBackgroundArea(SKRect rect, TableCellType tableCellType)
        {
            var area = new BackgroundArea();
            area.TableCellType = tableCellType;
            area.Rect = rect;

            areas.Add(area);
        }

        /// <summary>
        /// Draws only areas that intersect dirtyRect. An area whose TableCellType is not None is
        /// painted as a table cell. Otherwise only Code paragraphs are painted, and all other areas
        /// are skipped.
        /// </summary>
        internal void Draw(SKCanvas canvas, SKRect dirtyRect)
        {
            foreach (var area in areas)
            {
                if (!dirtyRect.IntersectsWith(area.Rect))
                {
                    continue;
                }

                if (area.TableCellType != TableCellType.None)
                {
                    switch (area.TableCellType)
                    {
                        case TableCellType.HeaderRow:
                            fillPaint.Color = kezaColors.TableCellHeader;
                            strokePaint.Color = kezaColors.TableCellHeaderOutline;
                            break;
                        case TableCellType.OddRow:
                            fillPaint.Color = kezaColors.TableCellOdd;
                            strokePaint.Color = kezaColors.TableCellOutline;
                            break;
                        case TableCellType.EvenRow:
                            fillPaint.Color = kezaColors.TableCellEven;
                            strokePaint.Color = kezaColors.TableCellOutline;
                            break;
                        default:
                            continue;
                    }
                }
                else
                {
                    if (area.ParagraphType == ParagraphType.Code)
                    {
                        fillPaint.Color = kezaColors.CodeTextBackground;
                        strokePaint.Color = kezaColors.CodeTextBackgroundOutline;
                    }
                    else
                    {
                        continue;
                    }
                }

                // The fill goes down first so the outline is drawn on top of it.
                canvas.DrawRect(area.Rect, fillPaint);
                canvas.DrawRect(area.Rect, strokePaint);
            }
        }
    }
}
