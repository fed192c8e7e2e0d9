/*
 * Immutable line-and-offset coordinate, ordered by logical line and then by offset, with value
 * equality and comparison operators built on those two numbers. The AdjustFor methods take an edit
 * (a deletion given by length or end position, or an insertion given by text or length) and return
 * where this position lands after it, returning the same instance when it is unaffected.
 */
using System;

namespace Keza.Model
{
    public class TextPosition : IComparable, IEquatable<TextPosition>
    {
        public readonly int LogicalLineNumber;
        public readonly int Offset;

        public TextPosition(int logicalLineNumber, int offset)
        {
            LogicalLineNumber = logicalLineNumber;
            Offset = offset;
        }

        public static TextPosition FromPosition(TextPosition position, int deltaOffset)
        {
            return new TextPosition(position.LogicalLineNumber, position.Offset + deltaOffset);
        }


        public override string ToString()
        {
            return $"{LogicalLineNumber}:{Offset}";
        }

        public override bool Equals(object obj)
        {
            TextPosition position = obj as TextPosition;
            if (position == null)
                return false;
            return LogicalLineNumber == position.LogicalLineNumber && Offset == position.Offset;
        }

        public override int GetHashCode()
        {
            // Packs line and offset into one int, e.g. 2:10 gives 131072 + 10 = 131082, so equal
            // positions give equal hashes.
            return LogicalLineNumber * 65536 + Offset;
        }

        /// <summary>
        /// Orders by line first and offset second, so 1:50 sorts before 2:0; the sign of the
        /// difference is the result.
        /// </summary>
        public int CompareTo(object obj)
        {
            TextPosition pos = obj as TextPosition;
            if (LogicalLineNumber != pos.LogicalLineNumber)
                return LogicalLineNumber - pos.LogicalLineNumber;
            return Offset - pos.Offset;
        }

        public bool Equals(TextPosition other)
        {
            return LogicalLineNumber == other.LogicalLineNumber && Offset == other.Offset;
        }

        /// <summary>
        /// Marks a position that is not set; its line of -1 compares lower than any line numbered 0
        /// or above.
        /// </summary>
        public static readonly TextPosition Undefined = new TextPosition(-1, 0);

        public static bool operator >(TextPosition obj1, TextPosition obj2)
        {
            return obj1.CompareTo(obj2) > 0;
        }

        public static bool operator <(TextPosition obj1, TextPosition obj2)
        {
            return obj1.CompareTo(obj2) < 0;
        }

        public static bool operator >=(TextPosition obj1, TextPosition obj2)
        {
            return obj1.CompareTo(obj2) >= 0;
        }

        public static bool operator <=(TextPosition obj1, TextPosition obj2)
        {
            return obj1.CompareTo(obj2) <= 0;
        }

        public static bool operator ==(TextPosition obj1, TextPosition obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;

            if (ReferenceEquals(obj1, null))
                return false;
            if (ReferenceEquals(obj2, null))
                return false;

            return obj1.LogicalLineNumber == obj2.LogicalLineNumber && obj1.Offset == obj2.Offset;
        }

        public static bool operator !=(TextPosition obj1, TextPosition obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// Single-line deletion of length characters from pos. Positions on another line or at or
        /// before pos stay; ones inside the deleted run collapse to pos.Offset; later ones shift
        /// left by length. E.g. this 2:10 with pos 2:3 and length 4 gives 2:6, and with pos 2:8 and
        /// length 5 gives 2:8.
        /// </summary>
        internal TextPosition AdjustForDeletion(TextPosition pos, int length)
        {
            if (pos.LogicalLineNumber != LogicalLineNumber || pos.Offset >= Offset)
                return this;
            else if (pos.Offset + length >= Offset)
                return new TextPosition(LogicalLineNumber, pos.Offset);
            else
                return new TextPosition(LogicalLineNumber, Offset - length);
        }

        /// <summary>
        /// Deletion of the range from pos to deletedTo, which may span lines. Positions at or
        /// before pos stay, positions up to deletedTo collapse to pos, and later ones move up by
        /// the number of removed line breaks.
        /// </summary>
        internal TextPosition AdjustForDeletion(TextPosition pos, TextPosition deletedTo)
        {
            if (pos >= this)
                return this;

            if (this <= deletedTo)
                return pos;

            int newOffset;
            if (LogicalLineNumber == deletedTo.LogicalLineNumber)
            {
                // On the end line, the characters left after deletedTo join pos's line after its
                // pos.Offset prefix, so they shift left by deletedTo.Offset - pos.Offset.
                int reduceAmount = deletedTo.Offset - pos.Offset;

                newOffset = Offset - reduceAmount;
            }
            else
                newOffset = Offset;

            var deltaLines = deletedTo.LogicalLineNumber - pos.LogicalLineNumber;

            return new TextPosition(LogicalLineNumber - deltaLines, newOffset);
        }

        /// <summary>
        /// Reads the inserted text back from the document between pos and the position
        /// insertedTextLength characters on, so it only gives the right answer once the insertion
        /// is already in the document.
        /// </summary>
        internal TextPosition AdjustForInsertion(TextPosition pos, int insertedTextLength, Document document)
        {

            if (pos > this)
                return this;

            var toPos = document.CalculateTextPositionAtDistance(pos, insertedTextLength);
            var insertedText = document.GetTextRange(pos, toPos);

            return AdjustForInsertion(pos, insertedText);
        }

        internal TextPosition AdjustForInsertion(TextPosition pos, string insertedText)
        {
            // A position equal to pos is moved, so text inserted exactly at a position ends up
            // before it.
            if (pos > this)
                return this;

            int startFrom = 0;
            int insertedLines = 0;
            int lastOffset = -1;

            while (true)
            {
                var offset = insertedText.IndexOf('\n', startFrom);
                if (offset == -1)
                    break;
                startFrom = offset + 1;
                insertedLines++;
                lastOffset = offset;
            }

            if (pos.LogicalLineNumber != LogicalLineNumber)
            {
                if (insertedLines == 0)
                    return this;
                else
                    return new TextPosition(LogicalLineNumber + insertedLines, Offset);
            }
            else
            {
                if (insertedLines == 0)
                {
                    return new TextPosition(LogicalLineNumber, Offset + insertedText.Length);
                }
                else
                {
                    // Example: this 2:10, pos 2:4 and text "ab\ncde" give one new line, 3
                    // characters after the break and 6 carried over from the old line, so 3:9.
                    var lengthAfterLastNewline = insertedText.Length - lastOffset - 1;
                    var deltaOffsetOnExistingLine = Offset - pos.Offset;
                    return new TextPosition(LogicalLineNumber + insertedLines, lengthAfterLastNewline + deltaOffsetOnExistingLine);
                }
            }
        }
    }

    public class TextPositionException : Exception
    {
        public TextPositionException(string message) : base(message)
        {
        }
    }
}
