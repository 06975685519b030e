/*
 * Form whose designer builds a docked panel holding a PdfSignViewer, both exposed as public
 * fields.
 */
using System.Windows.Forms;

namespace QUATETIX
{
    /// <summary>
    /// 承载签章控件的窗体，宿主只取其中的 panel
    /// </summary>
    public partial class FrmQUATETIX : Form
    {
        public FrmQUATETIX()
        {
            InitializeComponent();
        }
    }
}
