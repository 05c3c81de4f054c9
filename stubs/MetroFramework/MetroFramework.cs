// Stand-in for MetroFramework (MetroModernUI), which the package registry does not serve:
// a plain Form that honours Resizable and paints BackImage; the other style properties are kept only.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework
{
    public enum MetroColorStyle { Default, Black, White }
}

namespace MetroFramework.Forms
{
    public enum MetroFormShadowType { None, DropShadow }

    public class MetroForm : Form
    {
        private bool resizable = true;
        private Image backImage;

        public bool Movable { get; set; } = true;
        public MetroFormShadowType ShadowType { get; set; }
        public MetroColorStyle Style { get; set; }
        public int BackMaxSize { get; set; }

        public bool Resizable
        {
            get { return resizable; }
            set
            {
                resizable = value;
                // Switches between the standard sizable and fixed Windows borders; the real
                // MetroForm keeps a borderless window and handles resizing itself.
                FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            }
        }

        public Image BackImage
        {
            get { return backImage; }
            set { backImage = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (backImage == null)
            {
                return;
            }
            var max = BackMaxSize > 0 ? BackMaxSize : int.MaxValue;
            e.Graphics.DrawImage(backImage, 0, 0, Math.Min(ClientSize.Width, max), Math.Min(ClientSize.Height, max));
        }
    }
}

namespace MetroFramework.Components
{
    public class MetroStyleManager : Component, ISupportInitialize
    {
        public MetroStyleManager(IContainer container)
        {
            container.Add(this);
        }

        public ContainerControl Owner { get; set; }

        public void BeginInit() { }

        public void EndInit() { }
    }
}
