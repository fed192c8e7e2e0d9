/*
 * Builds, draws, hit-tests and clears the on-canvas handles for dragging selection ends and
 * resizing a selected image. Both handle kinds share one list; the create methods compute a visual
 * rect plus a touch rect that grows when large touch targets are preferred, Draw repaints handles
 * within a dirty region, and GetInteractionControlFromPoint maps a pointer to a handle. Handles
 * keep a reference to this manager and draw with its shared paints, so UpdatePaintColors recolors
 * every handle at once.
 */
using System;
using System.Collections.Generic;

using Keza.Model;
using SkiaSharp;
using WelreLio.Sys.Logging;

namespace Keza.View
{
	/// <summary>
	/// Keeps the draggable handles for image resizing and selection ends, and answers which one is
	/// under a pointer. Access to the list is guarded by controlsLock.
	/// </summary>
	public class InteractionControlsManager
	{
		private static readonly ILogger logger = LogManager.GetLogger("Keza.View.InteractionControlsManager");

		private readonly object controlsLock = new object();
		private readonly List<InteractionControl> interactionControls = new List<InteractionControl>();

		/// <summary>
		/// Public so the handle classes can draw with them; their colors come only from
		/// UpdatePaintColors.
		/// </summary>
		public readonly SKPaint resizeHandleFillPaint = new SKPaint();

		public readonly SKPaint resizeHandleStrokePaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = KezaViewConstants.ImagePlaceholderStrokeWidth
		};

		public readonly SKPaint selectionHandleFillPaint = new SKPaint();

		public readonly SKPaint selectionHandleStrokePaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = KezaViewConstants.ImagePlaceholderStrokeWidth
		};

		/// <summary>
		/// Places one selection handle against the rectangle of the selection end. Example: input
		/// (100,50,110,70), BothBottom, End gives halfVisualSize 8, x 113, y 78, visual rect
		/// (105,70,121,86), and with large touch targets a touch rect (93,58,133,98).
		/// </summary>
		public void CreateSelectionHandle(SKRect inputRectangle, SelectionHandle.SelectionEnd selectionEnd, SelectionDragHandlesStyle style)
		{
			SKRect rectVisual, rectInteract;

			float halfVisualSize = 5;
			if (style == SelectionDragHandlesStyle.BothBottom)
			{
				// BothBottom handles are drawn 1.6 times larger, a half size of 8 instead of 5.
				halfVisualSize *= 1.6f;
			}

			float halfTouchSize = KezaPreferences.ShouldUseLargeTouchTargets ? (halfVisualSize * 2.5f) : halfVisualSize;

			// For TopAndBottom the handle is centered on the rectangle; otherwise End sits right
			// of the midpoint and Start left, so each touches the midpoint with one edge, the
			// corner SelectionHandle.Draw squares off.
			float x = style == SelectionDragHandlesStyle.TopAndBottom
				? inputRectangle.MidX
				: selectionEnd == SelectionHandle.SelectionEnd.End ? (inputRectangle.MidX + halfVisualSize) : (inputRectangle.MidX - halfVisualSize);
			// Only a TopAndBottom Start handle goes above the rectangle; every other handle hangs
			// below it.
			float y = selectionEnd == SelectionHandle.SelectionEnd.Start && style == SelectionDragHandlesStyle.TopAndBottom
				? inputRectangle.Top - halfVisualSize
				: inputRectangle.Bottom + halfVisualSize;

			rectVisual = new SKRect(x - halfVisualSize, y - halfVisualSize, x + halfVisualSize, y + halfVisualSize);
			rectInteract = new SKRect(x - halfTouchSize, y - halfTouchSize, x + halfTouchSize, y + halfTouchSize);

			lock (controlsLock)
			{
				// Selection handles belong to no text sequence, so the sequence is null and the
				// source rect empty.
				interactionControls.Add(new SelectionHandle(this, null, rectVisual, rectInteract, SKRect.Empty, selectionEnd, style));
			}
		}

		/// <summary>
		/// Adds eight resize handles only when the sequence is an image and the selection spans it
		/// from its position through its full text length. Nothing here removes earlier handles, so
		/// a second call for the same image adds a second set unless ClearImageResizeControls ran
		/// first.
		/// </summary>
		public void CreateInteractionControls(TextSequence textSequence, SKRect sequenceOuterBounds, CursorState cursorState)
		{
			if (textSequence.IsImage && cursorState.SelectionStart <= textSequence.Position && (cursorState.SelectionEnd >= TextPosition.FromPosition(textSequence.Position, textSequence.Text.Length)))
			{
				// Fills indices 0 to 7 in the same order as the ResizeCorner values used below:
				// four corners, then the midpoints of the left, right, top and bottom edges, each
				// a square of side 2 * halfSize centered on its point.
				Action<SKRect[], float> updateRectsFunc = (rects, halfSize) =>
				{
					rects[0] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.Top + halfSize);
					rects[1] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.Top + halfSize);
					rects[2] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.Bottom + halfSize);
					rects[3] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.Bottom + halfSize);

					rects[4] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.MidY - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.MidY + halfSize);
					rects[5] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.MidY - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.MidY + halfSize);
					rects[6] = new SKRect(sequenceOuterBounds.MidX - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.MidX + halfSize, sequenceOuterBounds.Top + halfSize);
					rects[7] = new SKRect(sequenceOuterBounds.MidX - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.MidX + halfSize, sequenceOuterBounds.Bottom + halfSize);
				};

				SKRect[] rectsVisual = new SKRect[8];
				// Example: bounds (0,0,100,50) give a TopLeft visual rect (-5,-5,5,5) and a Right
				// rect (95,20,105,30).
				updateRectsFunc(rectsVisual, 5);

				SKRect[] rectsInteract = new SKRect[8];
				// Touch squares grow to a half size of 12.5 when large touch targets are
				// preferred, so they can overlap on a small image.
				updateRectsFunc(rectsInteract, KezaPreferences.ShouldUseLargeTouchTargets ? 12.5f : 5);

				lock (controlsLock)
				{
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[0], rectsInteract[0], sequenceOuterBounds, ResizeHandle.ResizeCorner.TopLeft));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[1], rectsInteract[1], sequenceOuterBounds, ResizeHandle.ResizeCorner.TopRight));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[2], rectsInteract[2], sequenceOuterBounds, ResizeHandle.ResizeCorner.BottomLeft));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[3], rectsInteract[3], sequenceOuterBounds, ResizeHandle.ResizeCorner.BottomRight));

					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[4], rectsInteract[4], sequenceOuterBounds, ResizeHandle.ResizeCorner.Left));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[5], rectsInteract[5], sequenceOuterBounds, ResizeHandle.ResizeCorner.Right));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[6], rectsInteract[6], sequenceOuterBounds, ResizeHandle.ResizeCorner.Top));
					interactionControls.Add(new ResizeHandle(this, textSequence, rectsVisual[7], rectsInteract[7], sequenceOuterBounds, ResizeHandle.ResizeCorner.Bottom));
				}
			}
		}

		internal void Draw(SKCanvas canvas, SKRect dirtyRect, ResizingState resizingState)
		{
			lock (controlsLock)
			{
				foreach (var interactionControl in interactionControls)
				{
					// Handles outside the dirty region are skipped; the visual rect is tested, not
					// the larger touch rect.
					if (interactionControl.RectVisual.IntersectsWith(dirtyRect))
					{
						interactionControl.Draw(canvas);
					}
				}
			}
		}

		/// <summary>
		/// Returns the first handle in insertion order whose touch rect contains the point, so
		/// where touch rects overlap the earliest added wins; returns null when none matches.
		/// </summary>
		internal InteractionControl GetInteractionControlFromPoint(float x, float y)
		{
			lock (controlsLock)
			{
				foreach (var interactionControl in interactionControls)
				{
					if (interactionControl.RectInteract.Contains(x, y))
					{
						return interactionControl;
					}
				}
			}

			return null;
		}

		internal void UpdatePaintColors(KezaColors kezaColors)
		{
			selectionHandleStrokePaint.Color = kezaColors.SelectionHandleStroke;
			selectionHandleFillPaint.Color = kezaColors.SelectionHandleFill;

			resizeHandleStrokePaint.Color = kezaColors.ResizeHandleStroke;
			resizeHandleFillPaint.Color = kezaColors.ResizeHandleFill;
		}

		internal void ClearAllSelectionHandleControls()
		{
			// Matches are collected first and removed afterwards, because removing from a List
			// while a foreach walks it throws InvalidOperationException.
			var controlsToRemove = new List<InteractionControl>();

			lock (controlsLock)
			{
				foreach (var interactionControl in interactionControls)
				{
					if (interactionControl is SelectionHandle)
					{
						controlsToRemove.Add(interactionControl);
					}
				}

				if (controlsToRemove.Count > 0)
				{
					foreach (var controlToRemove in controlsToRemove)
					{
						interactionControls.Remove(controlToRemove);
					}
				}
			}
		}

		/// <summary>
		/// Removes resize handles whose visual rect meets the given rectangle; since every handle
		/// is centered on the image outline, passing the image bounds catches all eight.
		/// </summary>
		internal void ClearImageResizeControls(SKRect rect)
		{
			var controlsToRemove = new List<InteractionControl>();

			lock (controlsLock)
			{
				foreach (var interactionControl in interactionControls)
				{
					if (interactionControl.RectVisual.IntersectsWith(rect) && (interactionControl is ResizeHandle))
					{
						controlsToRemove.Add(interactionControl);
					}
				}

				if (controlsToRemove.Count > 0)
				{
					foreach (var control in controlsToRemove)
					{
						interactionControls.Remove(control);
					}
				}
			}
		}
	}

	public class ResizeHandle : InteractionControl
	{
		public readonly ResizeCorner Corner;

		public ResizeHandle(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect, ResizeCorner corner)
			: base(interactionControlsManager, textSequence, rectVisual, rectInteract, sourceRect)
		{
			Corner = corner;
		}

		public override void Draw(SKCanvas canvas)
		{
			// The fill is drawn after the stroke over the same oval, so it covers the inner half
			// of the stroke line.
			canvas.DrawOval(RectVisual, InteractionControlsManager.resizeHandleStrokePaint);
			canvas.DrawOval(RectVisual, InteractionControlsManager.resizeHandleFillPaint);
		}

		/// <summary>
		/// Member order matches the rect array indices used in CreateInteractionControls.
		/// </summary>
		public enum ResizeCorner
		{
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight,
			Left,
			Right,
			Top,
			Bottom
		};
	}

	public class SelectionHandle : InteractionControl
	{
		public readonly SelectionDragHandlesStyle Style;
		public readonly SelectionEnd WhichEndOfSelection;

		public SelectionHandle(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect, SelectionEnd selectionEnd, SelectionDragHandlesStyle style)
			: base(interactionControlsManager, textSequence, rectVisual, rectInteract, sourceRect)
		{
			WhichEndOfSelection = selectionEnd;
			Style = style;
		}

		/// <summary>
		/// A BothBottom handle is a circle with one quarter squared off: the top-left quarter for
		/// End and the top-right for Start, the corner that CreateSelectionHandle placed at the
		/// selection point, giving a teardrop pointing up at the text. TopAndBottom draws a plain
		/// circle, and any other style draws nothing.
		/// </summary>
		public override void Draw(SKCanvas canvas)
		{
			if (Style == SelectionDragHandlesStyle.BothBottom)
			{
				float handleMidX = (RectVisual.Left + RectVisual.Right) * 0.5f;
				float handleMidY = (RectVisual.Top + RectVisual.Bottom) * 0.5f;

				SKRect cornerRect;

				if (WhichEndOfSelection == SelectionEnd.End)
				{
					cornerRect = new SKRect(RectVisual.Left, RectVisual.Top, handleMidX, handleMidY);

					canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleStrokePaint);
					canvas.DrawRect(cornerRect, InteractionControlsManager.selectionHandleStrokePaint);

					canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleFillPaint);
					canvas.DrawRect(cornerRect, InteractionControlsManager.selectionHandleFillPaint);
				}
				else // Start
				{
					cornerRect = new SKRect(handleMidX, RectVisual.Top, RectVisual.Right, handleMidY);

					canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleStrokePaint);
					canvas.DrawRect(cornerRect, InteractionControlsManager.selectionHandleStrokePaint);

					canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleFillPaint);
					canvas.DrawRect(cornerRect, InteractionControlsManager.selectionHandleFillPaint);
				}
			}
			else if (Style == SelectionDragHandlesStyle.TopAndBottom)
			{
				canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleStrokePaint);
				canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleFillPaint);
			}
		}

		public enum SelectionEnd
		{
			Start,
			End
		};
	}
}
