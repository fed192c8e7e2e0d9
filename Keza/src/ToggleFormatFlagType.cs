/*
 * Gives each formatting flag its own bit, so flags combine with bitwise OR and Undefined (zero)
 * means none set. BrainLink is bit 19, Image bit 29 and Attributes bit 30, so bits 20 to 28 have
 * no name.
 */
namespace Keza
{
    public enum ToggleFormatFlagType
    {
        Undefined = 0,
        Italic = 1,
        Bold = 2,
        Underline = 4,
        System = 8,
        Heading = 16,
        Symbols = 32,
        Code = 64,
        HorizonalRule = 128,
        Tabs = 256,
        Emoji = 512,
        ExtendedCharacters = 1024,
        LinkText = 2048,
        Link = 4096,
        Strike = 8192,
        Span = 16384,
        SpanStartTag = 32768,
        SpanEndTag = 65536,
        Subscript = 131072,
        Superscript = 262144,
        BrainLink = 524288,
        Image = 536870912,
        Attributes = 1 << 30,
    }
}
