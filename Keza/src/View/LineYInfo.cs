using SkiaSharp;

namespace Keza.View
{
	public class LineYInfo
	{
		public float Y;
		public LogicalLineHeightInfo HeightInfo;
		/// <summary>
		/// Readonly, so a guessed entry stays a guess; build a new instance once the real position
		/// is known.
		/// </summary>
		public readonly bool IsGuess; // If true, then <Y> will contain a guess of our position
		public float RowHeights; // The complete height of all of the logical lines covered by this line Y info;
		public float Height
		{
			// Returns 0 while HeightInfo is null, so Bottom equals Y for such a line.
			get { if (HeightInfo != null) return HeightInfo.TotalHeight; else return 0; }
		}

		public float Bottom {
			get {return Y + Height;}
		}

		public LineYInfo(float y, LogicalLineHeightInfo heightInfo, bool isGuess)
		{
			Y = y;
			HeightInfo = heightInfo;
			IsGuess = isGuess;
		}
	}
}
