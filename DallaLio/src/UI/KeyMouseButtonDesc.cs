/*
 * Turns a KeyMouseButton into the text shown for it, in a fixed order of checks: the letter and
 * digit ranges, then the number-pad digit range, then a switch of fixed names, then ToString for
 * everything else. The range tests come first, so a key inside them never reaches the switch.
 * Nothing is cached or shared; every call runs the checks afresh.
 */
using ProcyonPlatform;

namespace DallaLio.UI
{
    /// <summary>
    /// Display names of keys and mouse buttons for menus and HUD prompts. Keys without a name of
    /// their own show their enum name, or the code for keys the enum does not name.
    /// </summary>
    public static class KeyMouseButtonDesc
    {
        public static string Get(KeyMouseButton key)
        {
            // Letters and digits show as themselves.
            if ((key >= KeyMouseButton.A && key <= KeyMouseButton.Z) || (key >= KeyMouseButton.D0 && key <= KeyMouseButton.D9))
            {
                // The enum value is used directly as the character code, so this only works while
                // A..Z and D0..D9 hold the codes of 'A'..'Z' and '0'..'9'.
                return ((char)key).ToString();
            }

            if (key >= KeyMouseButton.NumPad0 && key <= KeyMouseButton.NumPad9)
            {
                // The offset from NumPad0 gives the digit, for example NumPad3 minus NumPad0 is 3,
                // giving "Num 3"; the range test above assumes the ten values are contiguous.
                return "Num " + (key - KeyMouseButton.NumPad0).ToString();
            }

            // The codes that also carry a VK_ name are listed here, since ToString could give
            // either name.
            switch (key)
            {
                case KeyMouseButton.LeftMouse: return "Left Mouse";
                case KeyMouseButton.RightMouse: return "Right Mouse";
                case KeyMouseButton.MiddleMouse: return "Middle Mouse";
                // The two extra mouse buttons are named by their usual position after left, right
                // and middle.
                case KeyMouseButton.XButton1: return "Mouse 4";
                case KeyMouseButton.XButton2: return "Mouse 5";
                case KeyMouseButton.Back: return "Backspace";
                case KeyMouseButton.Tab: return "Tab";
                case KeyMouseButton.Enter: return "Enter";
                case KeyMouseButton.Escape: return "Escape";
                case KeyMouseButton.Space: return "Space";
                case KeyMouseButton.PageUp: return "Page Up";
                case KeyMouseButton.PageDown: return "Page Down";
                case KeyMouseButton.End: return "End";
                case KeyMouseButton.Home: return "Home";
                case KeyMouseButton.Left: return "Left";
                case KeyMouseButton.Up: return "Up";
                case KeyMouseButton.Right: return "Right";
                case KeyMouseButton.Down: return "Down";
                case KeyMouseButton.BrowserBack: return "Browser Back";
                case KeyMouseButton.CapsLock: return "Caps Lock";
                case KeyMouseButton.PrintScreen: return "Print Screen";
                case KeyMouseButton.NumLock: return "Num Lock";
                case KeyMouseButton.Scroll: return "Scroll Lock";
                // The number-pad operators share the "Num" prefix with the number-pad digits, so
                // they stay apart from the main-keyboard minus and period.
                case KeyMouseButton.Multiply: return "Num *";
                case KeyMouseButton.Add: return "Num +";
                case KeyMouseButton.Subtract: return "Num -";
                case KeyMouseButton.Decimal: return "Num .";
                case KeyMouseButton.Divide: return "Num /";
                // Left and right modifiers get separate names, so a binding shows which side is
                // bound.
                case KeyMouseButton.LeftShift: return "Left Shift";
                case KeyMouseButton.RightShift: return "Right Shift";
                case KeyMouseButton.LeftControl: return "Left Ctrl";
                case KeyMouseButton.RightControl: return "Right Ctrl";
                case KeyMouseButton.LeftAlt: return "Left Alt";
                case KeyMouseButton.RightAlt: return "Right Alt";
                case KeyMouseButton.LeftWindows: return "Left Windows";
                case KeyMouseButton.RightWindows: return "Right Windows";
                // The punctuation keys, as printed on a US keyboard.
                case KeyMouseButton.OemSemicolon: return ";";
                // OemPlus shows "=", the unshifted character on that key; OemQuestion and OemTilde
                // below follow the same rule.
                case KeyMouseButton.OemPlus: return "=";
                case KeyMouseButton.OemComma: return ",";
                case KeyMouseButton.OemMinus: return "-";
                case KeyMouseButton.OemPeriod: return ".";
                case KeyMouseButton.OemQuestion: return "/";
                case KeyMouseButton.OemTilde: return "`";
                case KeyMouseButton.OemOpenBrackets: return "[";
                case KeyMouseButton.OemPipe: return "\\";
                case KeyMouseButton.OemCloseBrackets: return "]";
                case KeyMouseButton.OemQuotes: return "'";
            }

            // Keys not named above fall through to their enum name.
            return key.ToString();
        }
    }
}
