using System.Windows.Controls;

namespace Obnorix.StudentApp.Views;

public partial class ResultView : UserControl
{
    public ResultView() => InitializeComponent();
}
