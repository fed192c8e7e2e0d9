/*
 * Enumerates three cursor shapes; Arrow is the default zero value.
 */
namespace Keza {
    public enum CursorType
    {
        Arrow,
        IBeam,
        PointingHand
    }
}
