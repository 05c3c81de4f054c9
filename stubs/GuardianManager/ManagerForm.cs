// Stand-in for Guardian Manager's window (see Program.cs).
using System.Windows.Forms;

namespace GuardianManager
{
    public partial class ManagerForm : Form
    {
        public ManagerForm()
        {
            InitializeComponent();
        }
    }
}
