using System.Windows.Forms;

namespace SelsaLin
{
    /// <summary>
    /// The tile's two views, one above the other: the immersive view and the flat view.
    /// </summary>
    public class SplitView : SplitContainer
    {
        private readonly DisplayPanel _immPnl = new DisplayPanel { Dock = DockStyle.Fill };
        private readonly DisplayPanel _sitPnl = new DisplayPanel { Dock = DockStyle.Fill };

        public SplitView()
        {
            Orientation = Orientation.Horizontal;
            Panel1.Controls.Add(_immPnl);
            Panel2.Controls.Add(_sitPnl);
        }

        public DisplayPanel GetSitPnl()
        {
            return _sitPnl;
        }

        public DisplayPanel GetImmPnl()
        {
            return _immPnl;
        }
    }
}
