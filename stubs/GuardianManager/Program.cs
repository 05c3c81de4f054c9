// Stand-in for Guardian Manager (GuardianManager.exe), a program of Guardian for Windows that is not in this repository:
// the update checker starts it from the install folder; it opens one plain window that says it stands in for the manager.
using System;
using System.Windows.Forms;

namespace GuardianManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ManagerForm());
        }
    }
}
