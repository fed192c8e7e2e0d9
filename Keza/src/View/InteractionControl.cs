/*
 * Abstract base for controls drawn over text. It holds the owning manager, the text sequence and
 * three rectangles fixed at construction, and each subclass supplies Draw.
 */
using SkiaSharp;
using Keza;

namespace Keza.View
{
    public abstract class InteractionControl
    {
        public readonly InteractionControlsManager InteractionControlsManager;
        public readonly TextSequence TextSequence;
        public readonly SKRect RectVisual;
        public readonly SKRect RectInteract;
        public readonly SKRect SourceRect;
        /// <summary>
        /// The rectangles are stored as given and cannot change afterwards.
        /// </summary>
        public InteractionControl(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect)
        {
            this.InteractionControlsManager = interactionControlsManager;
            this.TextSequence = textSequence;
            RectVisual = rectVisual;
            RectInteract = rectInteract;
            SourceRect = sourceRect;
        }

        public abstract void Draw(SKCanvas canvas);
    }
}
