using System;
using System.Drawing;
using System.Windows.Forms;
using ProcyonPlatform;

namespace RenmeFen.Input
{
	/// <summary>
	/// A character typed into the window.
	/// </summary>
	public delegate void KeyPressCallback(char c);

	/// <summary>
	/// Keyboard and mouse state of a window. The form's events fill a pending state and Poll
	/// copies it out, so one frame reads one consistent snapshot. Keys are indexed by Win32
	/// virtual-key code (which Windows Forms key codes equal); the mouse buttons take codes 1, 2,
	/// 4, 5 and 6 as in Win32.
	/// </summary>
	public class KeyMouse : IDisposable
	{
		const int KeyCount = 256;

		Form form;
		bool[] pending = new bool[KeyCount];
		bool[] pressed = new bool[KeyCount];
		int pendingX, pendingY;
		int mouseX, mouseY;
		bool mouseVisible = true;

		public event KeyPressCallback OnKeyPress;

		public KeyMouse(Window window)
		{
			form = window.form;
			form.KeyDown += OnFormKeyDown;
			form.KeyUp += OnFormKeyUp;
			form.KeyPress += OnFormKeyPress;
			form.MouseDown += OnFormMouseDown;
			form.MouseUp += OnFormMouseUp;
			form.MouseMove += OnFormMouseMove;
			form.LostFocus += OnFormLostFocus;
			form.Deactivate += OnFormLostFocus;
		}

		public bool[] PressedKeyButtons
		{
			get { return pressed; }
		}

		/// <summary>
		/// The pointer in client pixels at the last Poll.
		/// </summary>
		public int MouseX
		{
			get { return mouseX; }
		}

		public int MouseY
		{
			get { return mouseY; }
		}

		public void Poll()
		{
			Array.Copy(pending, pressed, KeyCount);
			mouseX = pendingX;
			mouseY = pendingY;
		}

		/// <summary>
		/// Moves the pointer to a point in client pixels; the next Poll reads it there.
		/// </summary>
		public void SetMousePos(int x, int y)
		{
			Cursor.Position = form.PointToScreen(new Point(x, y));
			pendingX = x;
			pendingY = y;
		}

		/// <summary>
		/// Hide and Show are counted like Win32's ShowCursor, so only changes are passed on.
		/// </summary>
		public void SetMouseVisible(bool visible)
		{
			if (visible == mouseVisible)
				return;
			if (visible)
				Cursor.Show();
			else
				Cursor.Hide();
			mouseVisible = visible;
		}

		/// <summary>
		/// Confines the pointer to a client rectangle, or frees it.
		/// </summary>
		public void SetClip(bool clip, int x, int y, int width, int height)
		{
			Cursor.Clip = clip ? form.RectangleToScreen(new Rectangle(x, y, width, height)) : Rectangle.Empty;
		}

		void SetKey(Keys key, bool down)
		{
			int code = (int)(key & Keys.KeyCode);
			if (code >= KeyCount)
				return;
			pending[code] = down;
			// Windows Forms mostly reports only the generic Shift, Control or Alt key (16 to 18),
			// without its side, so both sides (160 to 165) go with it; a sided code sets the
			// generic one.
			if (code >= (int)KeyMouseButton.Shift && code <= (int)KeyMouseButton.Alt)
			{
				int left = (int)KeyMouseButton.LeftShift + (code - (int)KeyMouseButton.Shift) * 2;
				pending[left] = down;
				pending[left + 1] = down;
			}
			else if (code >= (int)KeyMouseButton.LeftShift && code <= (int)KeyMouseButton.RightAlt)
				pending[(int)KeyMouseButton.Shift + (code - (int)KeyMouseButton.LeftShift) / 2] = down;
		}

		static int ButtonCode(MouseButtons button)
		{
			switch (button)
			{
				case MouseButtons.Left: return (int)KeyMouseButton.LeftMouse;
				case MouseButtons.Right: return (int)KeyMouseButton.RightMouse;
				case MouseButtons.Middle: return (int)KeyMouseButton.MiddleMouse;
				case MouseButtons.XButton1: return (int)KeyMouseButton.XButton1;
				case MouseButtons.XButton2: return (int)KeyMouseButton.XButton2;
				// Slot 0 is no key; nothing reads it.
				default: return 0;
			}
		}

		void OnFormKeyDown(object sender, KeyEventArgs e)
		{
			SetKey(e.KeyCode, true);
		}

		void OnFormKeyUp(object sender, KeyEventArgs e)
		{
			SetKey(e.KeyCode, false);
		}

		void OnFormKeyPress(object sender, KeyPressEventArgs e)
		{
			if (OnKeyPress != null)
				OnKeyPress(e.KeyChar);
		}

		void OnFormMouseDown(object sender, MouseEventArgs e)
		{
			pending[ButtonCode(e.Button)] = true;
		}

		void OnFormMouseUp(object sender, MouseEventArgs e)
		{
			pending[ButtonCode(e.Button)] = false;
		}

		void OnFormMouseMove(object sender, MouseEventArgs e)
		{
			pendingX = e.X;
			pendingY = e.Y;
		}

		/// <summary>
		/// Keys released while another window has the focus never reach this one, so everything
		/// counts as released.
		/// </summary>
		void OnFormLostFocus(object sender, EventArgs e)
		{
			Array.Clear(pending, 0, KeyCount);
			Array.Clear(pressed, 0, KeyCount);
		}

		public void Dispose()
		{
			form.KeyDown -= OnFormKeyDown;
			form.KeyUp -= OnFormKeyUp;
			form.KeyPress -= OnFormKeyPress;
			form.MouseDown -= OnFormMouseDown;
			form.MouseUp -= OnFormMouseUp;
			form.MouseMove -= OnFormMouseMove;
			form.LostFocus -= OnFormLostFocus;
			form.Deactivate -= OnFormLostFocus;
			SetClip(false, 0, 0, 0, 0);
			SetMouseVisible(true);
		}
	}
}
