using Keza.Model;

namespace Keza.View
{
    // A special KezaOrganizer wrapping a single line KezaSheet.
    // Usage note: To change the height of the wrapping control, simply change its SIZE.
	public class SingleLineKezaOrganizer : SimpleKezaOrganizer
	{
		/// <summary>
		/// The base constructor's document is replaced before any resize, so the sheet is built on
		/// this single-line text document.
		/// </summary>
		public SingleLineKezaOrganizer(IKezaWrapperView kezaWrapperView) : base(kezaWrapperView)
		{
			Document = new Document(DocumentType.Text, true);
			kezaColors.Desktop = kezaColors.Page;
			kezaWrapperView.UpdateColors();
		}

		public override void OnResized(int width, int height)
		{
			base.OnResized(width, height);
			// Runs after the base creates or resizes the sheet, so the fixed margins are applied
			// again on every resize.
			MasterKezaSheet.SetMargins(5, 15, 4, 5);
			MasterKezaSheet.HideSheetEdges = true;
			MasterKezaSheet.FadeIn(0);
		}

		// single line organizer default
		public override bool DisableWordWrap { get; set; } = true;
	}
}
