/*
 * Creates and shows a small window placed far off-screen and kept out of the taskbar, giving
 * callers a live form without visible UI; the caller owns and disposes it.
 */
using System.Windows.Forms;

namespace SelsaLin.util
{
    //-----------------------------------------------------------------------
    public static class ControlFactory
    {
        //-----------------------------------------------------------------------
        public static Form CreateTestForm()
        {
            // Manual start position makes the form keep the off-screen Location.
            Form form = new Form
            {
                Width                = 100,
                Height               = 100,
                ShowInTaskbar        = false,
                StartPosition        = FormStartPosition.Manual,
                Location             = new System.Drawing.Point(-2000, -2000)
            };

            form.Show();
            return form;
        }
    }
}
