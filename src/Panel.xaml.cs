using System.Windows.Controls;

namespace WebAppTester.UI
{
    /// <summary>
    /// Interaction logic for Panel.xaml
    /// </summary>
    public partial class Panel : ContentControl
    {
        /// <summary>
        /// Empty host control for panel content.
        /// </summary>
        public Panel()
        {
            InitializeComponent();
        }
    }
}
