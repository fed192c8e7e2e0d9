/*
 * Names a table cell's row kind: none, header, or alternating odd and even rows.
 */
namespace Keza
{
    public enum TableCellType
    {
        None,
        HeaderRow,
        OddRow,
        EvenRow,
    }
}
