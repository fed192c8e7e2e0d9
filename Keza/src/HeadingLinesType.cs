/*
 * Enumerates heading line placements: none, top, bottom or both.
 */
namespace Keza
{
    public enum HeadingLinesType
    {
        None,
        Top,
        Bottom,
        Both
    }
}
