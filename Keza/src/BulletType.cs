/*
 * Enumerates five bullet kinds, with None as the default zero value.
 */
namespace Keza
{
    public enum BulletType
    {
        None,
        Unordered,
        Ordered,
        Todo,
        Done
    }
}
