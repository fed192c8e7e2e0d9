/*
 * Numbers the ways a line changes: modified, inserted, removed or refreshed; zero has no name.
 */
namespace Keza.Model
{
    public enum TextModificationType
    {
        LineModified = 1,
        LineInserted = 2,
        LineRemoved = 3,
        LineRefresh = 4,
    }
}
