/*
 * Enumerates direction preferences, with None as the default zero value.
 */
namespace Keza {
    public enum DirectionPreference {
        None,
        Left,
        Right,
    }
}
