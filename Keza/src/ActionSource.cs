/*
 * Enumerates four action sources numbered from 1, so zero names none.
 */
namespace Keza {
    public enum ActionSource {
        User = 1,
        Undo = 2,
        Redo = 3,
        Auto = 4
    }
}
