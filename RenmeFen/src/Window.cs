using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenmeFen
{
	/// <summary>
	/// The game's top-level window, a Windows Forms form shown at construction. The game loop
	/// drives it through PumpMessages instead of Application.Run.
	/// </summary>
	public class Window
	{
		/// <summary>
		/// Arrow keys and Tab reach the key events instead of moving focus between controls.
		/// </summary>
		internal class GameForm : Form
		{
			protected override bool IsInputKey(Keys keyData)
			{
				return true;
			}
		}

		internal GameForm form;
		bool closed;

		/// <summary>
		/// Raised whenever the window's size changes, including on minimizing.
		/// </summary>
		public event Action OnResize;

		/// <summary>
		/// The class name has no use in Windows Forms beyond naming the form. Position and size are
		/// those of the outer window.
		/// </summary>
		public Window(string className, string title, int x, int y, int width, int height)
		{
			form = new GameForm();
			form.Name = className;
			form.Text = title;
			form.StartPosition = FormStartPosition.Manual;
			form.Bounds = new Rectangle(x, y, width, height);
			form.FormClosed += (sender, e) => closed = true;
			form.Resize += (sender, e) =>
			{
				if (OnResize != null)
					OnResize();
			};
			form.Show();
		}

		public int Width
		{
			get { return form.Width; }
		}

		public int Height
		{
			get { return form.Height; }
		}

		public int ClientWidth
		{
			get { return form.ClientSize.Width; }
		}

		public int ClientHeight
		{
			get { return form.ClientSize.Height; }
		}

		public bool IsMinimized
		{
			get { return form.WindowState == FormWindowState.Minimized; }
		}

		public bool Closed
		{
			get { return closed; }
		}

		/// <summary>
		/// True while keyboard focus is in the window. Under X without a window manager the form is
		/// never reported as the active form, and Mono's ContainsFocus stays true once the focus has
		/// moved to another X window; the form's own focus follows it both ways.
		/// </summary>
		public bool HasFocus
		{
			get { return !closed && form.Focused; }
		}

		internal IntPtr Handle
		{
			get { return form.Handle; }
		}

		/// <summary>
		/// Sets the outer size.
		/// </summary>
		public void SetSize(int width, int height)
		{
			form.Size = new Size(width, height);
		}

		/// <summary>
		/// Handles every pending event, then returns false: the caller runs a frame.
		/// </summary>
		public bool PumpMessages()
		{
			Application.DoEvents();
			return false;
		}

		public void Close()
		{
			if (!closed)
				form.Close();
		}
	}
}
