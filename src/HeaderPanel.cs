/*
 * Puts two labels into a panel supplied by the caller: the camera name, which fills the panel, and
 * a status docked on the right. Both labels pass clicks and double-clicks to the tile's handlers.
 * Every text change goes through SetText, which hands it to the label's thread when called from
 * another thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelsaLin
{
    /// <summary>
    /// The tile's header: the camera's display name and a status, live recording and motion or
    /// the playback frame's time. The sessions set the status from their own threads.
    /// </summary>
    public class HeaderPanel
    {
        private readonly Panel _header;
        private readonly Label _name;
        private readonly Label _status;

        public HeaderPanel(Panel header, MouseEventHandler click, MouseEventHandler doubleClick)
        {
            _header = header;
            _name = new Label { Name = "name", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White };
            _status = new Label { Name = "status", Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.White };
            foreach (Label label in new[] { _name, _status })
            {
                label.MouseClick += click;
                label.MouseDoubleClick += doubleClick;
                _header.Controls.Add(label);
            }
        }

        public void SetCamera(OpteraCamera camera)
        {
            // A null camera empties the name.
            SetText(_name, camera == null ? "" : camera.GetDisplayName());
        }

        public void ShowStatus()
        {
            SetText(_status, "");
        }

        public void ShowStatus(bool recording, bool motion)
        {
            // Recording without motion gives "REC" once trimmed, and neither gives an empty
            // status.
            SetText(_status, ((recording ? "REC " : "") + (motion ? "Motion" : "")).Trim());
        }

        public void ShowStatus(DateTime frameTime)
        {
            SetText(_status, frameTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }

        /// <summary>
        /// Fits the header to the tile's width, at its top.
        /// </summary>
        public void Resize()
        {
            // Without a parent, the bounds stay as they are.
            if (_header.Parent != null)
            {
                _header.Bounds = new Rectangle(0, 0, _header.Parent.ClientSize.Width, _header.Height);
            }
        }

        public Size GetSize()
        {
            return _header.Size;
        }

        private static void SetText(Label label, string text)
        {
            // BeginInvoke returns at once, so the new text appears only after the UI thread runs
            // it.
            if (label.InvokeRequired)
            {
                label.BeginInvoke(new Action(() => label.Text = text));
            }
            else
            {
                label.Text = text;
            }
        }
    }
}
