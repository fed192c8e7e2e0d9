using System;

namespace Keza.Model
    {
    // When the text in a document changes (a edit), the view that wants to be updated is informed with the following information
    public class TextModifiedEventArgs : EventArgs
        {
        public readonly int lineModified; // Line at which the text was modified
        public readonly int count; // Count lines removed
        public readonly bool isTextModified; // Flags that the logical text (contents) was modified
        public readonly bool isFinalInSeries; // When pasting multiple lines/blocks of text, this flag indicates we are done with this series and this is the last TextModefiedEventArgs in the series 
        /// <summary>
        /// Null means the edit did not move the cursor, so handlers must check before use.
        /// </summary>
        public readonly CursorState cursorState; // Where the cursor ended up after making the modifictions, or null if cursor isn't affected (that is, for most edits)
        public readonly ActionSource actionSource; // Source of event (user or script)
        public readonly TextModificationType textModificationType;
        /// <summary>
        /// Fields are readonly, so one instance can be passed to every handler unchanged.
        /// </summary>
        public TextModifiedEventArgs(TextModificationType textModificationType, int lineModified, int count, bool isTextModified, bool isFinalInSeries, ActionSource actionSource, CursorState cursorState)
            {
            this.textModificationType = textModificationType;
            this.lineModified = lineModified;
            this.count = count;
            this.isTextModified = isTextModified;
            this.isFinalInSeries = isFinalInSeries;
            this.actionSource = actionSource;
            this.cursorState = cursorState;
            }
        }
    // In the event handler above, we only get an indication that changes occurred (in lines and amount) but we do not get the actual amount of change in the text
    // If needed, this structure provides us with this more detailed look at what actually happend in the edit.
    // Note that if there is no event handler for this event (i.e. it is null), there won't be any processing done
    public class TextChangesSummaryEventArgs : EventArgs
        {
        public readonly TextPosition position;
        public readonly int insertedTextLength;
        public readonly TextPosition deletedToPosition;
        public bool IsDeletion
            {
            get
                {
                // An insertion uses the same position for both ends, so IsDeletion is false; a
                // deletion with equal ends would also read as false.
                return deletedToPosition != position;
                }
            }
        private TextChangesSummaryEventArgs(TextPosition position, TextPosition deletedToPosition, int insertedTextLength)
            {
            this.position = position;
            this.deletedToPosition = deletedToPosition;
            this.insertedTextLength = insertedTextLength;
            }
        public static TextChangesSummaryEventArgs Inserted(TextPosition position, int insertedTextLength)
            {
            return new TextChangesSummaryEventArgs(position, position, insertedTextLength);
            }
        public static TextChangesSummaryEventArgs Deleted(TextPosition position, TextPosition deletedToPosition)
            {
            return new TextChangesSummaryEventArgs(position, deletedToPosition, 0);
            }
        }
    }
