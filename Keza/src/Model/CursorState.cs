using System.Collections.Generic;

namespace Keza.Model
    {
    /// <summary>
    /// An immutable snapshot of a CursorInfo. The constructor takes a read-only copy, so later
    /// changes to the source do not affect this state.
    /// </summary>
    public class CursorState
        // Note: a CursorState structure, once set, is read-only for reasons of centralization.
        {
        private readonly CursorInfo CursorInfo;
        /// <summary>
        /// The argument is copied, not kept, so the caller may keep changing it.
        /// </summary>
        public CursorState(CursorInfo cursorInfo)
            {
            CursorInfo = new CursorInfo(cursorInfo, true);
            }
        public TextPosition Left
            {
            get
                {
                return CursorInfo.Left;
                }
            }
        public TextPosition Right
            {
            get
                {
                return CursorInfo.Right;
                }
            }
        public TextPosition Select
            {
            get
                {
                return CursorInfo.Select;
                }
            }
        public TextPosition MarkStart
            {
            get
                {
                return CursorInfo.MarkStart;
                }
            }
        public TextPosition MarkEnd
            {
            get
                {
                return CursorInfo.MarkEnd;
                }
            }
        public bool SelectionExists // Checks that selection not only exists but that something actual was selected
            {
            get
                {
                return CursorInfo.SelectionExists;
                }
            }
        public TextPosition SelectionStart // Equal to left or selection, whichever is smallest
            {
            get
                {
                return CursorInfo.SelectionStart;
                }
            }
        public TextPosition SelectionEnd // Equal to right or selection, whichever is greatest
            {
            get
                {
                return CursorInfo.SelectionEnd;
                }
            }
        public bool MarkedTextExists // A text has been marked by "set mark" command
            {
            get
                {
                return CursorInfo.MarkedTextExists;
                }
            }
        // == and others needed for hashed lookup
        public override bool Equals(object obj)
            {
            if (!(obj is CursorState))
                {
                return false;
                }
            var cursorState = obj as CursorState;
            return this == cursorState;
            }

        /// <summary>
        /// Hashes the same five positions that == compares, so equal states hash alike for lookups.
        /// </summary>
        public override int GetHashCode()
            {
            var hashCode = 1419504170;
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(Left);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(Right);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(Select);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(MarkStart);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(MarkEnd);
            return hashCode;
            }

        /// <summary>
        /// Equality covers Left, Right, Select and both mark positions; JustTypedSomething is
        /// ignored.
        /// </summary>
        public static bool operator ==(CursorState obj1, CursorState obj2)
            {
            if (ReferenceEquals(obj1, obj2))
                {
                return true;
                }
            if (ReferenceEquals(obj1, null))
                {
                return false;
                }
            if (ReferenceEquals(obj2, null))
                {
                return false;
                }
            return obj1.Left == obj2.Left &&
                obj1.Right == obj2.Right &&
                obj1.Select == obj2.Select &&
                obj1.MarkStart == obj2.MarkStart &&
                obj1.MarkEnd == obj2.MarkEnd;
            }

        public static bool operator !=(CursorState obj1, CursorState obj2)
            {
            return !(obj1 == obj2);
            }
        // Operators
        internal CursorState AdjustForDeletion(TextPosition linePos, int length)
            {// Adjust a cursor state for a deletion, but return a new cursor state without changing this one
            // linePos is the position where the deletion occurs, and length is the length of the deletion
            var newCursorInfo = new CursorInfo();
            newCursorInfo.Set(this);
            // Each position moves on its own, so Left, Right and Select may end up equal if the
            // deletion covered them all.
            newCursorInfo.Left = newCursorInfo.Left.AdjustForDeletion(linePos, length);
            newCursorInfo.Right = newCursorInfo.Right.AdjustForDeletion(linePos, length);
            newCursorInfo.Select = newCursorInfo.Select.AdjustForDeletion(linePos, length);
            newCursorInfo.MarkStart = newCursorInfo.MarkStart.AdjustForDeletion(linePos, length);
            newCursorInfo.MarkEnd = newCursorInfo.MarkEnd.AdjustForDeletion(linePos, length);
            return new CursorState(newCursorInfo);
            }

        internal CursorState AdjustForInsertion(TextPosition linePos, string insertedText)
            {// Adjust a cursor state for an insertion, but return a new cursor state without changing this one
            // linePos is the position where the insertion occurs, and insertedText is the text inserted
            var newCursorInfo = new CursorInfo();
            newCursorInfo.Set(this);
            newCursorInfo.Left = newCursorInfo.Left.AdjustForInsertion(linePos, insertedText);
            newCursorInfo.Right = newCursorInfo.Right.AdjustForInsertion(linePos, insertedText);
            newCursorInfo.Select = newCursorInfo.Select.AdjustForInsertion(linePos, insertedText);
            newCursorInfo.MarkStart = newCursorInfo.MarkStart.AdjustForInsertion(linePos, insertedText);
            newCursorInfo.MarkEnd = newCursorInfo.MarkEnd.AdjustForInsertion(linePos, insertedText);
            return new CursorState(newCursorInfo);
            }
        public bool Intersects(TextPosition start, TextPosition end)
            // Return true iff the selection intersects with the range start..end
            {
            // Ranges are half open: a range that only touches the selection at an edge does not
            // intersect it. With no selection, SelectionStart equals SelectionEnd and nothing
            // intersects.
            if (end <= SelectionStart || start >= SelectionEnd)
                {
                return false;
                }
            return true;
            }

        public override string ToString()
            {
            return CursorInfo.ToString();
            }
        }
    }
