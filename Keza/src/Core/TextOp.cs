using System;
using System.Collections.Generic;
using System.Text;

namespace Keza.Core
{
    /// <summary>
    /// A single edit: delete deleteLength characters at index, then insert insertText there.
    /// </summary>
    public class TextOp
    {
        public int index;
        public int deleteLength;
        public string insertText;

        public TextOp(int index, int deleteLength, string insertText)
        {
            this.index = index;
            this.deleteLength = deleteLength;
            this.insertText = insertText;
        }

        /// <summary>
        /// Moves this edit only when it starts strictly after the other one; an edit at the same
        /// index is not moved.
        /// </summary>
        public void AdjustForTextOp(TextOp textOp)
        {
            if(index > textOp.index)
            {
                index += (textOp.insertText?.Length ?? 0) - textOp.deleteLength;
            }
        }

        // Used in KeyboardShortcuts.cs to perform a list of operations that update the TextBox.
        // Implementing this in one place made things a lot more readable.
        public static String ExecuteTextOperations(String input, List<TextOp> textOps)
        {
            StringBuilder sb = new StringBuilder(input);
            for (int t = 0; t < textOps.Count; t++)
            {
                TextOp textOp = textOps[t];
                if (textOp.deleteLength > 0)
                {
                    sb.Remove(textOp.index, textOp.deleteLength);
                }

                if (!String.IsNullOrEmpty(textOp.insertText))
                {
                    sb.Insert(textOp.index, textOp.insertText);
                }
                // Need to account for modified index values
                for (int p = t + 1; p < textOps.Count; p++)
                {
                    textOps[p].AdjustForTextOp(textOp);
                }
            }
            return sb.ToString();
        }
    }
}
