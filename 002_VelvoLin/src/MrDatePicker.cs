/*
 * Replaces the date picker's default background erase with a fill in its own BackColor, and all
 * other window messages go to the base control.
 */
using System.Windows.Forms;

namespace GalbeTix
{
    public class MrDatePicker : DateTimePicker
    {
        private const int WM_ERASEBKGND = 0x0014;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ERASEBKGND)
            {
                // For this message, WParam holds the device context to paint on.
                System.Drawing.Graphics g = System.Drawing.Graphics.FromHdc(m.WParam);
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(this.BackColor))
                    g.FillRectangle(brush, this.ClientRectangle);
                g.Dispose();
            }
            else
            {
                base.WndProc(ref m);
            }

        }
    }
}
