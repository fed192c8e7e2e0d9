/*
 * Immutable record of one undoable step: an insert of text, a delete of a length at a position, or
 * a group start or stop marker, each with a cursor state. Instances come only from the static
 * factories.
 */
namespace Keza.Model
{
    public class UndoAction
    {
        public readonly UndoActionType UndoActionType;
        public readonly TextPosition Position;
        public readonly string TextToInsert;
        public readonly int DeleteLength;
        public readonly CursorState CursorState;

        // For the undo actions, we record the cursor state before making the action happened. Thus, when performing
        // open undo, we attencd to set the cursor state, and then perform the action.


        public static UndoAction Delete(TextPosition pos, int length, CursorState cursorState)
        {
            // Delete leaves TextToInsert null; Insert leaves DeleteLength 0.
            return new UndoAction(UndoActionType.DeleteText, pos, null, length, cursorState);
        }

        public static UndoAction Insert(TextPosition pos, string text, CursorState cursorState)
        {
            return new UndoAction(UndoActionType.InsertText, pos, text, 0, cursorState);
        }

        public static UndoAction StartGroup(CursorState cursorState)
        {
            // Group markers have no position or text, so Position is null and ToString prints it
            // as empty.
            return new UndoAction(UndoActionType.StartGroup, null, null, 0, cursorState);
        }

        public static UndoAction StopGroup(CursorState cursorState)
        {
            return new UndoAction(UndoActionType.StopGroup, null, null, 0, cursorState);
        }

        /// <summary>
        /// Private so every instance goes through a factory that fills the fields its type uses.
        /// </summary>
        private UndoAction(UndoActionType undoActionType, TextPosition position, string textToInsert, int deleteLength, CursorState cursorState)
        {
            this.UndoActionType = undoActionType;
            this.Position = position;
            this.TextToInsert = textToInsert;
            this.DeleteLength = deleteLength;
            this.CursorState = cursorState;
        }

        public override string ToString()
        {
            return $"{UndoActionType} @ {Position} Text:{TextToInsert} DeleteLength:{DeleteLength}";
        }

    }
}
