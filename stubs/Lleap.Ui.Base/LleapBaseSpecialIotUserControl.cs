// Replacement of the outside library Lleap.Ui.Base: the base of the program's user controls.
using System.Windows.Controls;

namespace Lleap.Ui.Base.Bases.UserControls
{
    public class LleapBaseSpecialIotUserControl : UserControl
    {
    }
}
