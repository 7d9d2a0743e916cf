/*
 * Main window that loads its XAML layout; App sets its data context.
 */
using System.Windows;

namespace WebAppTester.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
