/*
 * A fixed-size window holding one progress bar, laid out by InitializeComponent.
 */
using System.Windows.Forms;

namespace Core
{
    public partial class ProgressForm : System.Windows.Forms.Form
    {
        public ProgressForm()
        {
            InitializeComponent();
        }
    }
}
