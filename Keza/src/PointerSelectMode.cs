/*
 * Names the pointer selection granularity: character, word or line.
 */
namespace Keza
{
    public enum PointerSelectMode
    {
        Character,
        Word,
        Line,
    }
}
