using System;
using System.Windows.Forms;

namespace Procyon
{
    /// <summary>
    /// Turns on visual styles for the dialogs shown inside the scope. Only Windows has them;
    /// elsewhere the scope does nothing.
    /// </summary>
    class EnableThemingInScope : IDisposable
    {
        public EnableThemingInScope(bool enable)
        {
            if (enable && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Application.EnableVisualStyles();
            }
        }

        public void Dispose()
        {
        }
    }
}
