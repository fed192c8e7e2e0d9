/*
 * Numbers undo record kinds: inserted or deleted text, and markers that start and stop a group.
 */
namespace Keza
{
    public enum UndoActionType
    {
        InsertText = 1,
        DeleteText = 2,
        StartGroup = 3,
        StopGroup = 4,
    }
}
