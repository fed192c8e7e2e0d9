/*
 * Enumerates formatting states including Mixed, with Undecided as zero.
 */
namespace Keza
{
    public enum FormattingState
    {
        Undecided,
        On,
        Off,
        Mixed
    }
}
