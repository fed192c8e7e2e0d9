/*
 * Hosts a Keza sheet inside a WPF SkiaSharp element. The Location setter sizes and places the
 * element and records its top edge. Each paint turns that edge into a scaled, translated canvas
 * and a clip rectangle in sheet units, then hands drawing to the sheet. Redraw requests from
 * SetNeedsDisplay are queued on the dispatcher.
 */
using Keza.Core;
using Keza.View;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Keza.Windows
{
    internal class KezaCanvasView : SKElement, IKezaCanvasView
    {
        public IKezaSheet KezaSheet { get; set; }

        public string DebugInfo { get; set; }

        public float TopOffset { get; set; }

        private ScrollViewer scrollViewer;

        public KezaCanvasView(ScrollViewer scrollViewer)
        {
            this.scrollViewer = scrollViewer;
            PaintSurface += OnPaintSurface;
        }

        private SKPaint debugPaint = new SKPaint()
        {
            Color = new SKColor(64, 0, 0, 64),
            IsAntialias = true,
        };
        private Stopwatch fpsStopwatch = new Stopwatch();

        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Nothing is drawn until a sheet is assigned, so the surface stays blank.
            if(KezaSheet == null)
            {
                return;
            }
            var canvas = e.Surface.Canvas;

            // This scale is applied before Save, so it survives the Restore below; only the sheet
            // scale and offset are undone there.
            if (KezaSheet.KezaWrapperView.SkiaToLogicalScale != 1)
            {
                canvas.Scale(KezaSheet.KezaWrapperView.SkiaToLogicalScale);
            }
            canvas.Save();

            canvas.Scale(KezaSheet.Scale);
            // The element's top edge in sheet units, minus the sheet's own view offset. Shifting
            // the canvas up by it lines the sheet content up with where the element sits.
            var yOffset = TopOffset / KezaSheet.Scale - KezaSheet.YOffsetFromView;
            if (yOffset != 0)
            {
                canvas.Translate(0, -yOffset);
            }

            // The clip is the surface's pixel size, moved down by yOffset and shrunk by the sheet
            // scale. Example: 800x600 pixels with Scale 2 and yOffset 100 gives top 100, right 400
            // and bottom 400. Height still reads 600 when the bottom is recomputed, because Top
            // and Bottom moved together.
            SKRect clipRect = new SKRect(0, 0, e.Info.Width, e.Info.Height);
            clipRect.Top += yOffset;
            clipRect.Bottom += yOffset;

            clipRect.Right = clipRect.Left + clipRect.Width / KezaSheet.Scale;
            clipRect.Bottom = clipRect.Top + clipRect.Height / KezaSheet.Scale;

            KezaSheet.Draw(e.Surface.Canvas, clipRect, false, false, false, false, out _);
            canvas.Restore();
        }

        private void DrawDebugInfo(SKCanvas canvas)
        {
            canvas.Save();
            canvas.RotateDegrees(90, 4, 0);
            var text = DebugInfo;
            if (!string.IsNullOrEmpty(text))
            {
                canvas.DrawText(text, 0, -5, debugPaint);
            }
            canvas.Restore();
            fpsStopwatch.Restart();
        }

        /// <summary>
        /// Holds the last rectangle given to Location, which its getter returns unchanged.
        /// </summary>
        public SKRect RequestedLocation { get; private set; }

        public SKRect Location
        {
            get
            {
                return RequestedLocation;
            }
            set
            {
                RequestedLocation = value;
                Width = value.Width;
                Height = value.Height;
                // Canvas.SetLeft and SetTop only position the element when its parent panel is a
                // WPF Canvas.
                Canvas.SetLeft(this, value.Left);
                Canvas.SetTop(this, value.Top);
                // Stored so the next paint can turn the element's position into a sheet offset.
                TopOffset = value.Top;
            }
        }

        /// <summary>
        /// The dirty rectangle is not used; the whole element is invalidated. The call is posted
        /// through the dispatcher, so callers off the UI thread can request a redraw, and the
        /// repaint happens later.
        /// </summary>
        public void SetNeedsDisplay(SKRect dirtyRect)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InvalidateVisual();
            }));
        }
    }
}
