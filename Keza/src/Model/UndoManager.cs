using System;
using System.Collections.Generic;
using WelreLio.Sys.Logging;

namespace Keza.Model
{
    /// <summary>
    /// Keeps the undo and redo stacks as linked lists. Group markers make one undo or redo step
    /// replay every action up to the matching marker.
    /// </summary>
    public class UndoManager
    {
        static readonly ILogger logger = LogManager.GetLogger("Keza.Model.UndoManager");

        /// <summary>
        /// There are two key principles with undo/redo.
        /// 1) An action that is added to the undoList due to a "direct editing action" 
        /// (i.e. insert/remove editing actions that the user requested via
        /// the keyboard or clicking on the UI) will cause the redo list to
        /// be cleared. This is because the user unless directly editing the document
        /// anyway, "in the past" cannot be sure of the state of the document.
        /// This principle is enforced by the Document class by calling
        /// "StoreAction" with ActionSource.User. This class's StoreMethod clears the
        /// redoList when the actionSource is ActionSource.User.
        /// 2) We need to store undo grouping "markers". When these are performed,
        /// they restore the cursor state so that it works right.
        /// </summary>
        private Document Document;
        private LinkedList<UndoAction> undoList = new LinkedList<UndoAction>();
        private LinkedList<UndoAction> redoList = new LinkedList<UndoAction>();

        public UndoManager(Document document)
        {
            this.Document = document;
        }

        public bool CanUndo { get { return undoList.Last != null; } }
        public bool CanRedo { get { return redoList.Last != null; } }

        public void Clear()
        {
            undoList.Clear();
            redoList.Clear();
        }

        public void ClearRedo()
        {
            redoList.Clear();
        }

        /// <summary>
        /// Pops actions until the group depth returns to zero. An ungrouped action is one
        /// iteration. A group must end with StopGroup on top, which gives depth -1, so the loop
        /// runs until the StartGroup brings depth back to zero. An unbalanced list empties and
        /// throws on Last.Value.
        /// </summary>
        public void PerformUndo(CursorState cursorState, Action<CursorState> setCursorState)
        {
            if (!CanUndo)
                throw new Exception("Nothing to undo");

            int depth = 0;  // Used to handle grouping of undo actions

            do
            {
                var undoAction = undoList.Last.Value;
                undoList.RemoveLast();

                if (undoAction.UndoActionType == UndoActionType.StartGroup)
                {
                    depth += 1;
                    // The marker is pushed onto redo reversed, so the redo list ends up nested the
                    // same way for PerformRedo.
                    StoreAction(UndoAction.StopGroup(cursorState), ActionSource.Undo);
                    setCursorState(undoAction.CursorState);
                }
                else if (undoAction.UndoActionType == UndoActionType.StopGroup)
                {
                    depth -= 1;
                    StoreAction(UndoAction.StartGroup(cursorState), ActionSource.Undo);
                    setCursorState(undoAction.CursorState);
                }
                else if (undoAction.UndoActionType == UndoActionType.DeleteText)
                {
                    // If the action is to delete, we must first move the cursor
                    // to the correct position, and then we can delete forwards.
                    // Again, we restore the cursor to the state the user had
                    // when making the prior action.
                    setCursorState(undoAction.CursorState);
                    // Replaying with ActionSource.Undo makes the Document record the inverse into
                    // the redo list through StoreAction.
                    ExecuteAction(undoAction, ActionSource.Undo, cursorState);
                }
                else
                {
                    // If the action is to insert, first we perform the insert then we move the cursor
                    // to where it was before the user did this operation. This provides
                    // a more sensible and consistent editing experience.
                    // Again, we restore the cursor to the state the user had
                    // when making the prior action.

                    // Now we have our action, let's perform it, and observe the cursorPos
                    ExecuteAction(undoAction, ActionSource.Undo, cursorState);
                    // Now set the cursos.
                    setCursorState(undoAction.CursorState);
                }
            } while (depth != 0);
        }

        public void PerformRedo(CursorState cursorState, Action<CursorState> setCursorState)
        {
            if (!CanRedo)
                throw new Exception("Nothing to redo");

            int depth = 0;  // Used to handle grouping of undo actions

            do
            {
                var redoAction = redoList.Last.Value;
                redoList.RemoveLast();
                if (redoAction.UndoActionType == UndoActionType.StartGroup)
                {
                    depth += 1;
                    // Redo markers go back to the undo list without clearing redo, because the
                    // source is Redo, not User.
                    StoreAction(UndoAction.StopGroup(cursorState), ActionSource.Redo);
                    setCursorState(redoAction.CursorState);
                }
                else if (redoAction.UndoActionType == UndoActionType.StopGroup)
                {
                    depth -= 1;
                    StoreAction(UndoAction.StartGroup(cursorState), ActionSource.Redo);
                    setCursorState(redoAction.CursorState);
                }
                else if (redoAction.UndoActionType == UndoActionType.DeleteText)
                {
                    // If the action is to delete, we must first move the cursor
                    // to the correct position, and then we can delete forwards.
                    // Again, we restore the cursor to the state the user had
                    // when making the prior action.
                    setCursorState(redoAction.CursorState);
                    ExecuteAction(redoAction, ActionSource.Redo, cursorState);
                }
                else
                {
                    // If the action is to insert, first we perform the insert then we move the cursor
                    // to where it was before the user did this operation. This provides
                    // a more sensible and consistent editing experience.
                    // Again, we restore the cursor to the state the user had
                    // when making the prior action.

                    // Now we have our action, let's perform it, and observe the cursorPos
                    ExecuteAction(redoAction, ActionSource.Redo, cursorState);
                    // Now set the cursor.
                    setCursorState(redoAction.CursorState);
                }
            } while (depth != 0);

        }

        private TextPosition ExecuteAction(UndoAction action, ActionSource actionSource, CursorState cursorState)
        {
            // Re-execute the action. Changes to the document will again be logged. We set the action
            // type to the appropriate ActionSource.
            if (action.UndoActionType == UndoActionType.InsertText)
                return Document.InsertText(action.Position, action.TextToInsert, actionSource, cursorState, false);

            else if (action.UndoActionType == UndoActionType.DeleteText)
            {
                Document.DeleteText(action.Position, action.DeleteLength, actionSource, cursorState);
                return action.Position;
            }
            else
                throw new Exception($"Invalid undo action type {action.UndoActionType}");
        }

        /// <summary>
        /// Only User actions clear the redo list. Auto and Redo actions are added to undo but keep
        /// redo intact.
        /// </summary>
        public void StoreAction(UndoAction action, ActionSource actionSource)
        {
            switch (actionSource)
            {
                case ActionSource.User:
                case ActionSource.Auto:
                case ActionSource.Redo:
                    // User actions are recorded in the undo list and the redo list cleared.
                    undoList.AddLast(action);
                    if (actionSource == ActionSource.User)
                    {
                        redoList.Clear();
                    }
                    break;

                case ActionSource.Undo:
                    // Undo actions are recorded in the redo list.
                    redoList.AddLast(action);
                    break;

                default:
                    throw new Exception("Invalid action source");
            }
        }

        internal void StartGroupingActions(CursorState cursorState)
        {
            // Group markers are stored as User actions, so starting a group also clears redo.
            StoreAction(UndoAction.StartGroup(cursorState), ActionSource.User);
        }

        internal void StopGroupingActions(CursorState cursorState)
        {
            StoreAction(UndoAction.StopGroup(cursorState), ActionSource.User);
        }
    }
}
