using System;
using System.Collections.Generic;

namespace Keza.Model
    {
    /// <summary>
    /// Holds the live cursor, selection and mark positions. A copy built with isReadOnly true
    /// throws on every write, so a cached snapshot cannot be changed by mistake.
    /// </summary>
    public class CursorInfo
        // Note: a CursorInfo structure, once set, can also be made read-only via the IsReadOnly property for debugging purposes, at which point any write will cause an exception.
        {
        public readonly bool IsReadonly;
        public bool JustTypedSomething;
        /// <summary>
        /// Left and Right are the cursor edges and Select is the other end of a selection; all
        /// three start at 0,0.
        /// </summary>
        private TextPosition left = new TextPosition(0, 0);
        public TextPosition Left
            {
            get
                {
                return left;
                }
            set
                {
                if (IsReadonly)
                    {
                    throw new Exception("Readonly violation");
                    }
                // Setting any of Left, Right or Select clears JustTypedSomething and removes the
                // mark, so to keep a mark, write positions through Set or the fields.
                left = value;
                JustTypedSomething = false;
                UnmarkText();
                }
            }
        private TextPosition right = new TextPosition(0, 0); // always >= Left;
        public TextPosition Right
            {
            get
                {
                return right;
                }
            set
                {
                if (IsReadonly)
                    {
                    throw new Exception("Readonly violation");
                    }
                right = value;
                JustTypedSomething = false;
                UnmarkText();
                }
            }
        private TextPosition select = new TextPosition(0, 0);
        public TextPosition Select
            {
            get
                {
                return select;
                }
            set
                {
                if (IsReadonly)
                    {
                    throw new Exception("Readonly violation");
                    }
                select = value;
                JustTypedSomething = false;
                UnmarkText();
                }
            }
        /// <summary>
        /// MarkStart and MarkEnd have no side effects when set, unlike the cursor positions, so
        /// callers must set both together.
        /// </summary>
        private TextPosition markStart = TextPosition.Undefined; // Mark must always be set as a pair, or all clear
        public TextPosition MarkStart
            {
            get
                {
                return markStart;
                }

            set
                {
                if (IsReadonly)
                    {
                    throw new Exception("Readonly violation");
                    }
                markStart = value;
                }
            }
        private TextPosition markEnd = TextPosition.Undefined; // Mark must always be set as a pair, or all clear
        public TextPosition MarkEnd
            {
            get
                {
                return markEnd;
                }

            set
                {
                if (IsReadonly)
                    {
                    throw new Exception("Readonly violation");
                    }
                markEnd = value;
                }
            }
        public bool MarkedTextExists
            {
            get
                {
                // When both marks are Undefined they are equal, so a cleared mark reads as no
                // marked text.
                return markStart != markEnd;
                }
            }
        public void UnmarkText()
            {
            if (IsReadonly)
                {
                throw new Exception("Readonly violation");
                }
            // Throws on a read-only copy, so any cursor setter on such a copy fails here as well
            // as in its own check.
            markStart = markEnd = TextPosition.Undefined;
            }
        public bool SelectionExists // Checks that selection not only exists but that something actual was selected
            {
            get
                {
                // Only when Left, Right and Select are all equal is there no selection, e.g. after
                // a click that ends where it began.
                return left != right || left != select;  // When finishing a selection (mouse up), Left == Right == Select
                }
            }

        // Note: if there is no selection (SelectionExists == false), SelectionStart == SelectionEnd
        public TextPosition SelectionStart // Equal to left or selection, whichever is smallest
            {
            get
                {
                // When Left equals Select, Select is returned; the value is the same either way.
                if (left.CompareTo(select) < 0)
                    {
                    return left;
                    }
                return select;
                }
            }
        public TextPosition SelectionEnd // Equal to right or selection, whichever is greatest
            {
            get
                {
                if (right.CompareTo(select) < 0)
                    {
                    return select;
                    }
                return right;
                }
            }
        public CursorInfo()
            {
            IsReadonly = false;
            }

        // Used only to cache Doc.AutoSelectWordInProgress, which only uses CursorInfo and thus ensures we :
        // - don't store a useless clone of the whole CursorState
        // And, to ensure that the cache is never used wrongly:
        // - never, of course, writes to it and can also check that we haven't written to it
        public CursorInfo(CursorInfo cursorInfo, bool isReadOnly)
            {
            left = cursorInfo.left;
            right = cursorInfo.right;
            select = cursorInfo.select;
            markStart = cursorInfo.markStart;
            markEnd = cursorInfo.markEnd;
            JustTypedSomething = cursorInfo.JustTypedSomething;
            IsReadonly = isReadOnly;
            }
        /// <summary>
        /// Writes the fields directly, so unlike the setters it keeps the mark and leaves
        /// JustTypedSomething unchanged.
        /// </summary>
        public void Set(CursorState cursorState)
            {
            if (IsReadonly)
                {
                throw new Exception("Readonly violation");
                }
            left = cursorState.Left;
            right = cursorState.Right;
            select = cursorState.Select;
            markStart = cursorState.MarkStart;
            markEnd = cursorState.MarkEnd;
            }
        // ==, != and others needed by Keza.CursorState (in operations)
        // Only those fields we need to keep track of are compared
        public override bool Equals(object obj)
            {
            if (!(obj is CursorInfo))
                {
                return false;
                }
            var cursorInfo = obj as CursorInfo;
            return this == cursorInfo;
            }

        /// <summary>
        /// Hashes the same five fields that == compares, keeping Equals and GetHashCode consistent.
        /// </summary>
        public override int GetHashCode()
            {
            var hashCode = 1419504170;
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(left);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(right);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(select);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(markStart);
            hashCode = hashCode * -1521134295 + EqualityComparer<TextPosition>.Default.GetHashCode(markEnd);
            return hashCode;
            }

        public static bool operator ==(CursorInfo obj1, CursorInfo obj2)
            {
            // Two null references are equal; exactly one null is unequal.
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
            return
                obj1.left == obj2.left &&
                obj1.right == obj2.right &&
                obj1.select == obj2.select &&
                obj1.markStart == obj2.markStart &&
                obj1.markEnd == obj2.markEnd;
            }
        public static bool operator !=(CursorInfo obj1, CursorInfo obj2)
            {
            return !(obj1 == obj2);
            }
        internal void SwapSelectionSide()
            {
            // Swap mouse and cursor S <-> L or R
            var tmp = Select > Left ? Left : Right;
            Left = Right = Select;
            Select = tmp;
            }

        public override string ToString()
            {
            return $"L:{Left} R:{Right} S:{Select} Ms:{MarkStart} Me:{MarkEnd}";
            }
        }
    }
