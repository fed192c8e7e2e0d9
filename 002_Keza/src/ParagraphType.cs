namespace Keza
{
    /// <summary>
    /// Unknown is the zero value and the default for an unset paragraph.
    /// </summary>
    public enum ParagraphType
    {
        Unknown,
        Normal,
        H1,
        H2,
        H3,
        H4,
        H5,
        H6,
        Code,
        HR,
        BulletUnordered,
        BulletTodo,
        BulletDone,
        BulletOrdered,
    }
}
