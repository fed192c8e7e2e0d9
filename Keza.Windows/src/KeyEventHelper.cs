/*
 * Helps turn WPF key events into text input. IsKeyToIgnore screens out modifier, lock, function
 * and other keys that produce no character. GetCharFromKey turns any other key into the character
 * that the current keyboard layout and modifier state would produce. It does this through user32
 * in three steps: it reads the live keyboard state, maps the virtual key to a scan code, then asks
 * ToUnicode for the translated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

namespace Keza.Windows
{
    class KeyEventHelper
    {
        public enum MapType : uint
        {
            MAPVK_VK_TO_VSC = 0x0,
            MAPVK_VSC_TO_VK = 0x1,
            MAPVK_VK_TO_CHAR = 0x2,
            MAPVK_VSC_TO_VK_EX = 0x3,
        }
        [DllImport("user32.dll")]
        public static extern int ToUnicode(
        uint wVirtKey,
        uint wScanCode,
        byte[] lpKeyState,
        [Out(), MarshalAs(UnmanagedType.LPWStr, SizeConst = 64)]
        StringBuilder pwszBuff,
        int cchBuff,
        uint wFlags);
        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        /// <summary>
        /// Source list for the lookup set; edits here only matter before the first IsKeyToIgnore
        /// call builds that set.
        /// </summary>
        private static Key[] keysToIgnore = new[]{
            Key.System, Key.LeftAlt, Key.LeftCtrl, Key.LeftShift, Key.LWin, Key.RightAlt, Key.RightCtrl,
            Key.RightShift, Key.RWin, Key.Escape, Key.Capital, Key.Scroll, Key.Print, Key.Snapshot, Key.NumLock, Key.Pause, Key.Tab, Key.OemBackTab,
            Key.F1,Key.F2,Key.F3,Key.F4,Key.F5,Key.F6,Key.F7,Key.F8,Key.F9,Key.F10,
            Key.F11,Key.F12,Key.F13,Key.F14,Key.F15,Key.F16,Key.F17,Key.F18,Key.F19,Key.F20,Key.F21,Key.F22,Key.F23,Key.F24,
        };

        private static HashSet<Key> keysToIgnoreHashSet = null;

        public static bool IsKeyToIgnore(Key key)
        {
            // The set is built lazily on first use; any duplicate entries in the array collapse
            // into one.
            if (keysToIgnoreHashSet == null)
            {
                keysToIgnoreHashSet = new HashSet<Key>();
                foreach (Key keyToIgnore in keysToIgnore)
                {
                    keysToIgnoreHashSet.Add(keyToIgnore);
                }
            }
            return keysToIgnoreHashSet.Contains(key);
        }

        public static char GetCharFromKey(Key key)
        {
            // A space is the fallback returned when the key produces no character.
            char ch = ' ';

            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            byte[] keyboardState = new byte[256];
            // Captures the state of all 256 virtual keys, including Shift, Caps Lock and AltGr, so
            // ToUnicode applies the modifiers the user is actually holding.
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, KeyEventHelper.MapType.MAPVK_VK_TO_VSC);
            // Its capacity of 2 is passed as the buffer length, so at most two UTF-16 units come
            // back.
            StringBuilder stringBuilder = new StringBuilder(2);

            int result = ToUnicode((uint)virtualKey, scanCode, keyboardState, stringBuilder, stringBuilder.Capacity, 0);
            switch (result)
            {
                // ToUnicode returns -1 for a dead key such as an accent and 0 when there is no
                // translation; both keep the space fallback. For one or more units written, only
                // the first is returned, so a surrogate pair yields just its high half.
                case -1:
                    break;
                case 0:
                    break;
                case 1:
                    {
                        ch = stringBuilder[0];
                        break;
                    }
                default:
                    {
                        ch = stringBuilder[0];
                        break;
                    }
            }
            return ch;
        }
    }
}
