/*
 * Shows the document without a visible desktop or sheet border. The desktop takes the page color,
 * sheet edges are hidden, and the stored margins are pushed to the master sheet each time they
 * change or the view resizes.
 */
using SkiaSharp;

namespace Keza.View
{
	public class BorderlessKezaOrganizer : SimpleKezaOrganizer
	{
		// Change them in individual SimpleKezaOrganizers for user customization
		private int leftMargin, rightMargin, topMargin, bottomMargin;

		public BorderlessKezaOrganizer(IKezaWrapperView kezaWrapperView) : base(kezaWrapperView)
		{
			// Copying the page color here is what makes the desktop blend into the sheet;
			// UpdateColors then applies the change to the wrapper view.
			kezaColors.Desktop = kezaColors.Page;
			kezaWrapperView.UpdateColors();

			SetMargins(5, 15, 0, 0);
		}

		public override void OnResized(int width, int height)
		{
			base.OnResized(width, height);
			// Reapplied after the base resize, whose layout may set up the master sheet after
			// SetMargins last ran.
			UpdateMargins();

			MasterKezaSheet.HideSheetEdges = true;
			MasterKezaSheet.FadeIn(0);
		}

		public override void SetMargins(int left, int right, int top, int bottom)
		{
			leftMargin = left;
			rightMargin = right;
			topMargin = top;
			bottomMargin = bottom;
			UpdateMargins();
		}

		private void UpdateMargins()
		{
			// The null check lets SetMargins run from the constructor before any master sheet
			// exists; the stored values reach it on the next resize.
			MasterKezaSheet?.SetMargins(leftMargin, rightMargin, topMargin, bottomMargin);
			SetNeedsDisplay();
		}
	}
}
