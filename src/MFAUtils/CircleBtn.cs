/*
 * Before each paint, clips the button's window region to an ellipse inside its client area. The
 * button then draws and takes mouse input only inside that circle or oval.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MFAUtils
{
    class CircleBtn : Button
    {
        protected override void OnPaint(PaintEventArgs pevent)
        {
            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            gp.AddEllipse(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            this.Region = new Region(gp);
            gp.Dispose();
            base.OnPaint(pevent);
        }
    }
}
