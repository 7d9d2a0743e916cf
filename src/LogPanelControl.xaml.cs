/*
 * View for the log panel that hands its text box and progress bar to the LogPanel model once the
 * control has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace WebAppTester.UI
{
    /// <summary>
    /// Interaction logic for LogPanelControl.xaml
    /// </summary>
    public partial class LogPanelControl : UserControl
    {
        public LogPanelControl()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The cast expects the DataContext to be a LogPanel by load time.
            var model = (LogPanel)DataContext;
            model.Init(textBox, progressBar);
        }
    }
}
