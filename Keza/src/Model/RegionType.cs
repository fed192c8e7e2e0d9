/*
 * Names the region kinds a document tells apart: heading, code, ordered list and table.
 */
namespace Keza.Model
{
    public enum RegionType
    {
        Heading,
        Code,
        OrderedList,
        Table,
    }
}
