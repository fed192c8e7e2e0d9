namespace Keza.Model
	{
	// A key element in the text buffer: the RegionBorder defines the beginning or end of a region
	public class RegionBorder
		{
		public RegionType RegionType;
		public int Level = 0;
		public int LineNumber;
		public BorderStatus BorderStatus = BorderStatus.Unknown;
		public RegionBorder(RegionType regionType, int level, int lineNumber)
			{
			RegionType = regionType;
			Level = level;
			LineNumber = lineNumber;
			}
		}
	}
