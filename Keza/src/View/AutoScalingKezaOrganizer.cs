/*
 * Scales the layout so one column fills the view width, e.g. width 800 over ColumnWidth 400 gives
 * Scale 2; only the first resize runs the initial sheet setup.
 */
namespace Keza.View
{
	public class AutoScalingKezaOrganizer : MultiColumnKezaOrganizer
	{
		private bool firstResize = true;

		public AutoScalingKezaOrganizer(IKezaWrapperView kezaWrapperView)
			: base(kezaWrapperView)
		{
		}

		public override void OnResized(int width, int height)
		{
			Width = width;
			Height = height;

			Scale = (float)Width / ColumnWidth;

			if (firstResize)
			{
				firstResize = false;

				AdjustSheetStatuses(1);
				CenterColumns(1, 0);
				PositionSheets();
			}
			else
			{
				LayoutColumns();
			}
		}
	}
}
