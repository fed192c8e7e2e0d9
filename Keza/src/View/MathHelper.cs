using System;
using System.Collections.Generic;
using System.Diagnostics;
using SkiaSharp;

namespace Keza.View
{
	public static class MathHelper
	{
		public enum EaseType {Linear, EaseInAndOut, EaseIn, EaseOut};
		private enum RectEdge {MaxY, MinY, MaxX, MinX};

		/// <summary>
		/// Floors the top-left and ceils the bottom-right, so the result always contains the input,
		/// e.g. (1.2,3.7,5.1,8.0) gives (1,3,6,8).
		/// </summary>
		public static SKRect ExpandRectToNearestInts(this SKRect rect) {
			rect.Left = (float)Math.Floor(rect.Left);
			rect.Top = (float)Math.Floor(rect.Top);
			rect.Right = (float)Math.Ceiling(rect.Right);
			rect.Bottom = (float)Math.Ceiling(rect.Bottom);
			return rect;
		}

		public static SKRect InterpolateRect(SKRect start, SKRect dest, float progress, EaseType easeType) {
			// Progress of 1 or more snaps exactly to dest, so float rounding in the easing cannot
			// leave the rect short of its target.
			if(progress >= 1) return dest;

			switch(easeType) {
				case EaseType.EaseIn:
					return new SKRect(
						InterpolateEaseIn(start.Left, dest.Left, progress),
						InterpolateEaseIn(start.Top, dest.Top, progress),
						InterpolateEaseIn(start.Right, dest.Right, progress),
						InterpolateEaseIn(start.Bottom, dest.Bottom, progress));
				case EaseType.EaseOut:
					return new SKRect(
						InterpolateEaseOut(start.Left, dest.Left, progress),
						InterpolateEaseOut(start.Top, dest.Top, progress),
						InterpolateEaseOut(start.Right, dest.Right, progress),
						InterpolateEaseOut(start.Bottom, dest.Bottom, progress));
				case EaseType.EaseInAndOut:
					return new SKRect(
						InterpolateEaseInAndOut(start.Left, dest.Left, progress),
						InterpolateEaseInAndOut(start.Top, dest.Top, progress),
						InterpolateEaseInAndOut(start.Right, dest.Right, progress),
						InterpolateEaseInAndOut(start.Bottom, dest.Bottom, progress));
				case EaseType.Linear:
					return new SKRect(
						InterpolateLinear(start.Left, dest.Left, progress),
						InterpolateLinear(start.Top, dest.Top, progress),
						InterpolateLinear(start.Right, dest.Right, progress),
						InterpolateLinear(start.Bottom, dest.Bottom, progress));
				default:
					throw new Exception("Unsupported easeType");
			}
		}

		public static float InterpolateLinear(float start, float dest, float progress) {
			if(progress >= 1) return dest;
			// Only this linear form clamps negative progress to 0; the easing methods extrapolate
			// when progress is below 0.
			progress = Math.Max(0, Math.Min(progress, 1));
			return start + ((dest - start) * progress);
		}

		public static float InterpolateEaseInAndOut(float start, float dest, float progress) {
			if(progress >= 1) return dest;

			float change = dest - start;
			// Time is doubled so each half of the curve runs over 0..1. At progress 0.25 time is
			// 0.5, giving start + change*0.125; at 0.5 the result is the midpoint.
			float time = progress * 2;
			if(time < 1)
			{
				return change / 2f * time * time + start;
			}
			else
			{
				time--;
				return -change / 2f * (time * (time - 2) - 1) + start;
			}
		}

		public static float InterpolateEaseOut(float start, float dest, float progress)
		{
			if(progress >= 1) return dest;
			
			float change = dest - start;
			float time = progress;
			// Quadratic t², slow at the start, even though the method name says ease-out. At
			// progress 0.5 it gives start + change*0.25.
			return change * time * time + start;
		}

		public static float InterpolateEaseIn(float start, float dest, float progress) {
			if(progress >= 1) return dest;

			float change = dest - start;
			float time = progress;
			// Equals change*t*(2−t), fast at the start; at progress 0.5 it gives start +
			// change*0.75.
			return -change * time * (time - 2) + start;
		}

		public static float GetRectDistance(SKRect rect1, SKRect rect2) {
			float deltaX = rect1.MidX - rect2.MidX;
			float deltaY = rect1.MidY - rect2.MidY;
			return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
		}
		/// <summary>
		/// Vertically aligned centres return +∞ instead of dividing by zero.
		/// </summary>
		internal static float GetRectAbsSlope(SKRect rect1, SKRect rect2) {
			float deltaX = Math.Abs(rect1.MidX - rect2.MidX);
			float deltaY = Math.Abs(rect1.MidY - rect2.MidY);
			if (deltaX == 0) return float.PositiveInfinity;
			else return deltaY / deltaX;
		}

		internal static SKRect AverageRect(SKRect rect1, SKRect rect2) {
			return new SKRect(
				(rect1.Left + rect2.Left) / 2,
				(rect1.Top + rect2.Top) / 2,
				(rect1.Right + rect2.Right) / 2,
				(rect1.Bottom + rect2.Bottom) / 2);
		}

		/// <summary>
		/// Takes the complement of two SKRects (({this} - {rhs})), using
		/// <see cref="Split"/> (see for a description of slices). Excess
		/// slices are discarded, and the remainder is returned as a list.
		/// </summary>
		/// <returns>
		/// The complement of a <see cref="SKRect"/>.
		/// </returns>
		/// <param name='rect1'>
		/// The <see cref="SKRect"/> to be complemented.
		/// </param>
		/// <param name='rect2'>
		/// The <see cref="SKRect"/> that will complement.
		/// </param>
		public static List<SKRect> Subtract(this SKRect rect1,
			SKRect rect2) {
			List<SKRect> output = new List<SKRect>();
			if(rect1.IsEmpty) return output;

			// With no overlap, the whole of rect1 is returned unchanged as a single piece.
			SKRect inter = SKRect.Intersect(rect1,rect2);
			if(inter.IsEmpty) {
				output.Add(rect1);
				return output;
			}
			
			SKRect remainder = SKRect.Empty;
			SKRect slice = SKRect.Empty;
			
			// Pieces are cut in the order bottom, top, right, left, and each cut shrinks the
			// remainder. The side pieces therefore only span the height of the intersection, and
			// the pieces never overlap.
			slice = RectBetween(rect1, inter, ref remainder, RectEdge.MaxY);
			Debug.Assert(slice.IsEmpty || slice.Height > 0);
			if(!slice.IsEmpty) output.Add(slice);
			
			slice = RectBetween(remainder, inter, ref remainder, RectEdge.MinY);
			Debug.Assert(slice.IsEmpty || slice.Height > 0);
			if(!slice.IsEmpty) output.Add(slice);
			
			slice = RectBetween(remainder, inter, ref remainder, RectEdge.MaxX);
			Debug.Assert(slice.IsEmpty || slice.Width > 0);
			if(!slice.IsEmpty) output.Add(slice);
			
			slice = RectBetween(remainder, inter, ref remainder, RectEdge.MinX);
			Debug.Assert(slice.IsEmpty || slice.Width > 0);
			if(!slice.IsEmpty) output.Add(slice);
			
			return output;
		}
		
		private static SKRect RectBetween(SKRect rect1,SKRect rect2,ref SKRect remainder,
			RectEdge edge) {
			
			SKRect inter = SKRect.Intersect(rect1,rect2);
			if(inter.IsEmpty) {
				return inter;
			}
			
			float amt = 0f;
			
			switch(edge) {
				case RectEdge.MaxY:
				// Distance from the intersection's top down to rect1's bottom. Split then keeps
				// that much as the remainder and returns the strip above it.
				amt = rect1.Height - (inter.Top - rect1.Top);
				if(amt > rect1.Height) {
					amt = rect1.Height;
				}
				break;
				case RectEdge.MinY:
				amt = rect1.Height - (rect1.Bottom - inter.Bottom);
				if(amt > rect1.Height) {
					amt = rect1.Height;
				}
				break;
				case RectEdge.MaxX:
				amt = rect1.Width - (inter.Left - rect1.Left);
				if(amt > rect1.Width) {
					amt = rect1.Width;
				}
				break;
				case RectEdge.MinX:
				amt = rect1.Width - (rect1.Right - inter.Right);
				if(amt > rect1.Width) {
					amt = rect1.Width;
				}
				break;
			}
			
			Split(rect1,out SKRect slice,out remainder,amt,edge);
			return slice;
		}

		/// <summary>
		/// Slices <paramref name="rect"/> by the offset given
		/// by <paramref name="amount"/>, starting
		/// at <paramref name="edge"/>.
		/// </summary>
		/// <param name="rect">
		/// Rect to be sliced.
		/// </param>
		/// <param name="slice">
		/// It's output SKRect. If <paramref name="amount"/> is larger than the
		/// rect's height or width based on the value of <paramref name="edge"/>,
		/// empty, else an updated <see cref="SKRect"/>
		/// </param>
		/// <param name="remainder">
		/// It's inverse output SKRect. if <paramref name="amount"/> is larger than the
		/// rect's height or width, the origional rect, else an updated <see cref="SKRect"/>
		/// </param>
		private static void Split(this SKRect rect,out SKRect slice,
			out SKRect remainder, float amount, RectEdge edge) {
			slice = remainder = rect;
			// An amount of zero or less returns the whole rect as the slice and leaves the
			// remainder empty.
			if(amount <= 0) {
				remainder = SKRect.Empty;
				return;
			}
			switch(edge) {
				case RectEdge.MaxY:{
					// When the amount covers the whole side, the slice is empty and the remainder
					// is the whole rect.
					if(amount >= rect.Height) {
						slice = SKRect.Empty;
						return;
					}
					slice.Bottom = remainder.Top = (rect.Bottom - amount);
					break;
				}
				case RectEdge.MinY:{
					if(amount >= rect.Height) {
						slice = SKRect.Empty;
						return;
					}
					slice.Top = remainder.Bottom = (rect.Top + amount);
					break;
				}
				case RectEdge.MaxX:{
					if(amount >= rect.Width) {
						slice = SKRect.Empty;
						return;
					}
					slice.Right = remainder.Left = (rect.Right - amount);
					break;
				}
				case RectEdge.MinX:{
					if(amount >= rect.Width) {
						slice = SKRect.Empty;
						return;
					}
					slice.Left = remainder.Right = (rect.Left + amount);
					break;
				}
				
				default:{
					break;
				}
			}
		}

		/// <summary>
		/// Scales about the origin, not the centre, so the position moves along with the size.
		/// </summary>
		public static SKRect Scale(this SKRect rect, float scale) {
			SKRect retval = rect;
			retval.Left *= scale;
			retval.Top *= scale;
			retval.Right *= scale;
			retval.Bottom *= scale;
			return retval;
		}
	}
}
