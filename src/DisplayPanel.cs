using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelsaLin
{
    /// <summary>
    /// Shows one of three things: the dynamic control that the renderer draws into, a text, or a
    /// static image. What the mouse and a drag do over the dynamic control it raises as its own
    /// events, in that control's coordinates.
    /// </summary>
    public class DisplayPanel : Panel
    {
        private readonly Control _dynamic;
        private readonly Label _text;
        private readonly PictureBox _image;
        private float _imageShare = 1f;
        private int _imageMaxSize = int.MaxValue;

        public DisplayPanel()
        {
            BackColor = Color.Black;
            SetStyle(ControlStyles.Selectable, true);
            _dynamic = new Control { Dock = DockStyle.Fill, AllowDrop = true };
            _text = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false, AllowDrop = true };
            _image = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Visible = false, AllowDrop = true };
            Controls.Add(_dynamic);
            Controls.Add(_text);
            Controls.Add(_image);
            AllowDrop = true;

            _dynamic.MouseClick += (s, e) => OnMouseClick(e);
            _dynamic.MouseDoubleClick += (s, e) => OnMouseDoubleClick(e);
            _dynamic.MouseDown += (s, e) => OnMouseDown(e);
            _dynamic.MouseMove += (s, e) => OnMouseMove(e);
            _dynamic.MouseUp += (s, e) => OnMouseUp(e);
            _dynamic.MouseWheel += (s, e) => OnMouseWheel(e);
            _dynamic.MouseEnter += (s, e) => OnMouseEnter(e);
            _dynamic.MouseLeave += (s, e) => OnMouseLeave(e);
            foreach (Control control in Controls)
            {
                control.DragEnter += (s, e) => OnDragEnter(e);
                control.DragDrop += (s, e) => OnDragDrop(e);
            }
        }

        public Control GetDynamicControl()
        {
            return _dynamic;
        }

        public bool HasSize()
        {
            return Width > 0 && Height > 0;
        }

        public void ShowDynamicImage()
        {
            Show(_dynamic);
        }

        /// <summary>
        /// A null colour is the panel's default text colour.
        /// </summary>
        public void ShowText(string text, Color? color, int fontSizePx)
        {
            _text.Text = text;
            _text.ForeColor = color ?? Color.White;
            _text.Font = new Font(FontFamily.GenericSansSerif, fontSizePx, GraphicsUnit.Pixel);
            Show(_text);
        }

        /// <summary>
        /// The image, centred, scaled to take the given share of the panel but no more than
        /// maxSizePx in either direction.
        /// </summary>
        public void ShowStaticImage(Image image, float share, int maxSizePx)
        {
            _image.Image = image;
            _imageShare = share;
            _imageMaxSize = maxSizePx;
            PlaceImage();
            Show(_image);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaceImage();
        }

        private void PlaceImage()
        {
            var size = new Size(Math.Min((int)(Width * _imageShare), _imageMaxSize), Math.Min((int)(Height * _imageShare), _imageMaxSize));
            _image.Bounds = new Rectangle((Width - size.Width) / 2, (Height - size.Height) / 2, size.Width, size.Height);
        }

        private void Show(Control shown)
        {
            foreach (Control control in Controls)
            {
                control.Visible = control == shown;
            }
        }
    }
}
