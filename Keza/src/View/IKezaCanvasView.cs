/*
 * Declares a canvas view bound to one sheet that can be asked to redraw a dirty rect. It also
 * declares a click callback taking x, y and a text position.
 */
namespace Keza.View
{
    public delegate void ClickHandler(float x, float y, Keza.Model.TextPosition textPosition);

    public interface IKezaCanvasView
    {
        IKezaSheet KezaSheet { get; set; }

        void SetNeedsDisplay(SkiaSharp.SKRect dirtyRect);

        string DebugInfo { get; set; }
        SkiaSharp.SKRect RequestedLocation { get; }
        SkiaSharp.SKRect Location { get; set; }
    }
}
