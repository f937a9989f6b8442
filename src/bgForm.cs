using System.Windows.Forms;

namespace lorbelio
{
    /// <summary>
    /// Common base of the service forms.
    /// </summary>
    internal class bgForm : Form
    {
    }
}
