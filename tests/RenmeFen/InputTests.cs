/*
 * Raises protected Windows Forms handlers on a RenmeFen window's form through reflection, as if
 * Windows had sent the events, and checks what KeyMouse and the window report. The first test
 * feeds key, mouse and key-press events and reads the polled virtual-key slots, the mouse position
 * and the typed character. The second pumps messages until the shown window gains focus, then
 * closes it.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RenmeFen;
using RenmeFen.Input;
using Xunit;

namespace Procyon.Tests.RenmeFen
{
    [Collection("RenmeFen window")]
    public class InputTests
    {
        // Raises a form event the way Windows Forms dispatches it.
        static void Raise(Form form, string method, EventArgs e)
        {
            // The exact parameter type picks the handler overload that matches the event args,
            // e.g. OnKeyDown(KeyEventArgs).
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(form, new object[] { e });
        }

        [Fact]
        public void KeyMouseMapsFormEventsToVirtualKeySlots()
        {
            var window = new Window("Test", "Test", 0, 0, 320, 240);
            var keyMouse = new KeyMouse(window);
            char typed = '\0';
            keyMouse.OnKeyPress += c => typed = c;
            try
            {
                Raise(window.form, "OnKeyDown", new KeyEventArgs(Keys.ShiftKey));
                Raise(window.form, "OnKeyDown", new KeyEventArgs(Keys.Up));
                Raise(window.form, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 7, 0));
                Raise(window.form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, 7, 0));
                Raise(window.form, "OnKeyPress", new KeyPressEventArgs('q'));
                keyMouse.Poll();
                // The later asserts read this same array after another Poll, so the test relies on
                // Poll refreshing it in place.
                bool[] keys = keyMouse.PressedKeyButtons;
                // Shift sets the generic code and both sided ones (VK_LSHIFT, VK_RSHIFT).
                Assert.True(keys[16] && keys[160] && keys[161] && keys[38] && keys[2]);
                Assert.Equal(new[] { 5, 7 }, new[] { keyMouse.MouseX, keyMouse.MouseY });
                Assert.Equal('q', typed);

                Raise(window.form, "OnKeyUp", new KeyEventArgs(Keys.ShiftKey));
                keyMouse.Poll();
                // Releasing Shift clears all three shift slots, while Up (38) stays held.
                Assert.False(keys[16] || keys[160] || keys[161]);
                Assert.True(keys[38]);

                // Losing focus clears every slot with no Poll in between.
                Raise(window.form, "OnLostFocus", EventArgs.Empty);
                Assert.DoesNotContain(true, keyMouse.PressedKeyButtons);
            }
            finally
            {
                keyMouse.Dispose();
                window.Close();
            }
        }

        [Fact]
        public void ShownWindowHasFocusUntilClosed()
        {
            var window = new Window("Test", "Test", 0, 0, 320, 240);
            // Up to 100 pumps 10 ms apart, about one second for the window to gain focus.
            for (int i = 0; i < 100 && !window.HasFocus; i++)
            {
                window.PumpMessages();
                Thread.Sleep(10);
            }
            Assert.True(window.HasFocus);
            window.Close();
            Assert.True(window.Closed);
            Assert.False(window.HasFocus);
        }
    }
}
