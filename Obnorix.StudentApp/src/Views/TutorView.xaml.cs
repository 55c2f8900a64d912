using System.Windows.Controls;

namespace Obnorix.StudentApp.Views;

public partial class TutorView : UserControl
{
    public TutorView() => InitializeComponent();
}
