/*
 * Numbers the document formats from one, so the default value zero is not a named format.
 */
namespace Keza.Model
{
    public enum DocumentType
    {
        Text = 1,
        Markdown = 2,
        CompactMarkdown = 3,
    }
}
