using System.Windows.Controls;

namespace Obnorix.StudentApp.Views;

public partial class PairingView : UserControl
{
    public PairingView() => InitializeComponent();
}
