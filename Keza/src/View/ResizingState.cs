using System;
using System.Linq;
using SkiaSharp;

namespace Keza.View
{
  /// <summary>
  /// State of a left-mouse drag on an image resize object.
  /// </summary>
  public class ResizingState {
    /// <summary>
    /// The object being resized.
    /// </summary>
    public ResizeHandle SourceHandle;
    SKPoint startPoint;
    SKPoint curPoint;

    /// <summary>
    /// Whether there is currently a mouse drag on a resize object.
    /// </summary>
    public bool IsResizing {
      get { return SourceHandle != null; }
    }

    /// <summary>
    /// New rectangle/box coordinates for the resizing object.
    /// </summary>
    public SKRect Rect {
      // Reads SourceHandle without a null check; check IsResizing first, or this throws after
      // Clear.
      get {
				// Allow max size of image to be defined by TextSequence.Image.
	      var ratio = SizeRatio;
	      // Caps the ratio at 1 / MaxSizeRelativeToWidth. With a cap of 2 and a drag ratio of 3,
	      // the result is 0.5, so the limit applies whether the drag grows or shrinks the image.
	      ratio = Math.Min(ratio, 1f / SourceHandle.TextSequence.Image.MaxSizeRelativeToWidth);
	      var width = SourceHandle.SourceRect.Width * ratio;
	      var height = SourceHandle.SourceRect.Height * ratio;
	      // Resizes around the centre of the source rect, so the image grows or shrinks evenly on
	      // all sides.
	      return new SKRect(SourceHandle.SourceRect.MidX - width/2f, SourceHandle.SourceRect.MidY - height/2f, 
													SourceHandle.SourceRect.MidX + width/2f, SourceHandle.SourceRect.MidY + height/2f);
      }
    }

    SKPoint Center {
      get {
        return new SKPoint(SourceHandle.SourceRect.MidX, SourceHandle.SourceRect.MidY);
      }
    }

    /// <summary>
    /// Amount that the new bounds will be scaled. (e.g., 1.25 for a 25% increase, 0.50 for a -50% decrease)
    /// </summary>
    public float SizeRatio {
      get {
				// Guards against the start point being the centre before any move; it still
				// divides by zero if the drag starts at the centre and then moves.
				if (startPoint == curPoint)
					return 1;
	      // Ratio of the pointer's distance from the centre now to its distance at the start;
	      // moving from 50 px to 75 px away gives 1.5.
	      return SKPoint.Distance(Center, curPoint) / SKPoint.Distance(Center, startPoint);
      }
    }

    public ResizingState() {
      Clear();
    }

    /// <summary>
    /// Begins a drag operation on a resize object.
    /// </summary>
    /// <param name="x">X-coordinate of start of drag.</param>
    /// <param name="y">Y-coordinate of start of drag.</param>
    public void StartDrag(float x, float y) {
			startPoint = curPoint = new SKPoint(x, y);
    }

    /// <summary>
    /// Continues a drag operation on a resize object.
    /// </summary>
    /// <param name="x">X-coordinate of end of drag.</param>
    /// <param name="y">Y-coordinate of end of drag.</param>
    public void DragTo(float x, float y) {
			curPoint = new SKPoint(x, y);
    }

    /// <summary>
    /// Clears state related to resizing an image.
    /// Needed so the mouse button stops pulsing in situations such as when covered or mouse is lifted up.
    /// </summary>
    public void Clear() {
	    // Only the handle is reset; the points stay until the next StartDrag.
	    SourceHandle = null;
    }
  }
}
