/*
 * Names where selection drag handles appear: none, top and bottom, or both at the bottom.
 */
namespace Keza
{
    public enum SelectionDragHandlesStyle
    {
        None,
        TopAndBottom,
        BothBottom,
    }
}
