using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using SkiaSharp;

namespace Keza.Windows.IME
{
    /// <summary>
    /// Input method support for the view: while it has keyboard focus the input method is on (when
    /// EnableImeSupport is set and the selection can be edited), and the composition window is kept
    /// at the cursor. The finished text arrives as ordinary text input.
    /// </summary>
    internal class ImeSupport
    {
        private const int WM_IME_STARTCOMPOSITION = 0x10D;
        private const int WM_IME_COMPOSITION = 0x10F;
        private const int CFS_POINT = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct COMPOSITIONFORM
        {
            public int dwStyle;
            public int x;
            public int y;
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        [DllImport("imm32.dll")]
        private static extern bool ImmSetCompositionWindow(IntPtr hIMC, ref COMPOSITIONFORM lpCompForm);

        private readonly KezaWrapperView view;
        private HwndSource hwndSource;

        public ImeSupport(KezaWrapperView view)
        {
            this.view = view;
        }

        public void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            hwndSource?.RemoveHook(WndProc);
            bool enable = view.EnableImeSupport && !view.IsSelectionReadOnly();
            InputMethod.SetIsInputMethodEnabled(view, enable);
            hwndSource = enable ? PresentationSource.FromVisual(view) as HwndSource : null;
            hwndSource?.AddHook(WndProc);
        }

        public void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            hwndSource?.RemoveHook(WndProc);
            hwndSource = null;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_IME_STARTCOMPOSITION || msg == WM_IME_COMPOSITION)
            {
                PlaceCompositionWindow(hwnd);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The cursor rect is in sheet units: times Scale it is in the view's units, which go through
        /// the window's visual tree (scrolling included) to device pixels of the client area.
        /// </summary>
        private void PlaceCompositionWindow(IntPtr hwnd)
        {
            SKRect cursor = view.KezaOrganizer.GetCursorRectFromTextPosition(view.KezaOrganizer.CursorState.Left);
            float scale = view.KezaOrganizer.Scale;
            Point point = view.TransformToAncestor(hwndSource.RootVisual).Transform(new Point(cursor.Left * scale, cursor.Top * scale));
            point = hwndSource.CompositionTarget.TransformToDevice.Transform(point);

            var form = new COMPOSITIONFORM { dwStyle = CFS_POINT, x = (int)point.X, y = (int)point.Y };
            IntPtr context = ImmGetContext(hwnd);
            ImmSetCompositionWindow(context, ref form);
            ImmReleaseContext(hwnd, context);
        }
    }
}
