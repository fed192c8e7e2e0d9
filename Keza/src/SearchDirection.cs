/*
 * Names the direction SelectSearch steps through search results: next or previous.
 */
namespace Keza
{
    public enum SearchDirection
    {
        Next,
        Previous,
    }
}
