// Stand-in for SkiaSharp.Views.WPF's SKElement and SkiaSharp.Views.Desktop's SKPaintSurfaceEventArgs
// (package not served): a FrameworkElement that paints a Skia surface in device pixels through a
// WriteableBitmap and raises PaintSurface. Only the members the WPF control calls.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.WPF
{
    /// <summary>
    /// Unlike SkiaSharp's SKElement, this stub has no IgnorePixelScaling property and no
    /// overridable OnPaintSurface, so painting is only through the event, always on a device-pixel
    /// surface.
    /// </summary>
    public class SKElement : FrameworkElement
    {
        private WriteableBitmap bitmap;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var source = PresentationSource.FromVisual(this);
            if (source == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }
            // The surface is in device pixels: the handler scales to logical units itself.
            Matrix toDevice = source.CompositionTarget.TransformToDevice;
            int width = (int)Math.Ceiling(ActualWidth * toDevice.M11);
            int height = (int)Math.Ceiling(ActualHeight * toDevice.M22);
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96 * toDevice.M11, 96 * toDevice.M22, PixelFormats.Pbgra32, null);
            }

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            bitmap.Lock();
            using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            }
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();
            drawingContext.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateVisual();
        }
    }
}
