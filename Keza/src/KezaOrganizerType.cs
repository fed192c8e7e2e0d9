/*
 * Enumerates five organizer layouts; Simple is the default zero value.
 */
namespace Keza
{
    public enum KezaOrganizerType
    {
        Simple,
        Borderless,
        AutoScaling,
        MultiColumn,
        SingleLine
    }
}
