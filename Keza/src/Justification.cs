/*
 * Enumerates justification values explicitly, with Unknown as zero and Default as one.
 */
namespace Keza {
    public enum Justification {
        Unknown = 0,
        Default = 1,
        Left = 2,
        Center = 3,
        Right = 4
    }
}
