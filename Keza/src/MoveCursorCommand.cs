/*
 * Names each cursor movement, by character, word, line, paragraph, page, document end or table
 * cell, with None as the zero default.
 */
namespace Keza
{
    public enum MoveCursorCommand
    {
        None,
        LeftCharacter,
        RightCharacter,
        UpLine,
        DownLine,
        LeftWord,
        RightWord,
        StartOfLine,
        EndOfLine,
        StartOfDocument,
        EndOfDocument,
        UpParagraph,
        DownParagraph,
        UpPage,
        DownPage,
        NextTableCell,
        PreviousTableCell,
    }
}
