/*
 * Names the border states a line can be in, from unknown to disabled.
 */
namespace Keza.Model
{
    public enum BorderStatus
    {
        Unknown,
        TurnOn,
        TurnOff,
        OnForThisLine,
        Disabled,
    }
}
