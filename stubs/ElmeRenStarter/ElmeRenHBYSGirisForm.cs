// Stand-in for the ElmeRen HBYS starter module (ElmeRenStarter.DLL), which is not part of this repo:
// only the login form that PrireVex opens as its main window.
using System.Windows.Forms;

namespace ElmeRenStarter
{
    /// <summary>
    /// Giriş formunun temel formu.
    /// </summary>
    public class TemelForm : Form
    {
    }

    /// <summary>
    /// ElmeRen HBYS giriş formu: PrireVex onu ana pencere olarak açar.
    /// </summary>
    public class ElmeRenHBYSGirisForm : TemelForm
    {
        public ElmeRenHBYSGirisForm()
        {
            Text = "ElmeRen HBYS Giriş";
            Controls.Add(new Label() { Text = Text, AutoSize = true });
        }
    }
}
