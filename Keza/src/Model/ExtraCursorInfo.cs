/*
 * Holds left and right cursor x positions, plus a flag starting true.
 */
using Keza.View;

namespace Keza.Model
{
    public class ExtraCursorInfo
    {
        public float idealCursorXLeft = 0f;
        public float idealCursorXRight = 0f;
        public bool isIdealCursorXUpdateNeeded = true;
    }
}
