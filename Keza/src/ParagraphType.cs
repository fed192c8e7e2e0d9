/*
 * Names paragraph kinds: normal, six heading levels, code, horizontal rule and four bullet styles,
 * with Unknown first.
 */
namespace Keza
{
    public enum ParagraphType
    {
        Unknown,
        Normal,
        Heading1,
        Heading2,
        Heading3,
        Heading4,
        Heading5,
        Heading6,
        Code,
        HR,
        BulletUnordered,
        BulletTodo,
        BulletDone,
        BulletOrdered,
    }
}
