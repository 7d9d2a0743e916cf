/*
 * Holds one user's browser view: the user, its WebView2 control, and a status text that raises a
 * property change only when it actually changes.
 */
using Microsoft.Web.WebView2.Wpf;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public class WebViewUserView: BasePanel
    {
        private string? _status;

        public WebViewUserView()
        {
        }

        public string? Status
        {
            get => _status; 
            set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged();
            }
        }
        public ITestUser? User { get; set; }
        public WebView2? WebView { get; set; }
    }
}
