using System.Windows.Controls;

namespace Talnoren.WinDACPUtility.Controls
{
    /// <summary>
    /// Interaction logic for PleaseWaitPage.xaml
    /// </summary>
    public partial class PleaseWaitPage : UserControl
    {
        public PleaseWaitPage()
        {
            InitializeComponent();
        }
    }
}
