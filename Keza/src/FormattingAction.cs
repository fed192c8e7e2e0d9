/*
 * Internal enum of four formatting actions; Undecided is the zero value.
 */
namespace Keza {
    internal enum FormattingAction {
        Undecided,
        TurnOn,
        TurnOff,
        GetFormattingState
    }
}
