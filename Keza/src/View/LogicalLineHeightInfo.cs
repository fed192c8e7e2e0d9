/*
 * Collects the heights of the text lines that make up one logical line, in the order they are
 * added.
 */
using System.Collections.Generic;

namespace Keza.View
{
	public class LogicalLineHeightInfo
	{
		List<float> textLineHeights;

		public LogicalLineHeightInfo()
		{
			textLineHeights = new List<float>();
		}

		/// <summary>
		/// Recomputed on every read by summing the list; 0 when no heights were added.
		/// </summary>
		public float TotalHeight {
			get {
				float height = 0;
				foreach (float textLineHeight in textLineHeights)
				{
					height += textLineHeight;
				}
				return height;
			}
		}

		public int TextLineCount {
			get { return textLineHeights.Count; }
		}

		public void AddTextLineHeight(float lineHeight) {
			textLineHeights.Add(lineHeight);
		}
		internal float GetTextLineHeight(int row) {
			return textLineHeights[row];
		}
	}
}
