/*
 * Tracks the simulated users of a test run, each paired with an optional WebView2, and shows only
 * the selected user's browser. Users are added and updated on the UI thread through IUIThread. The
 * list resets whenever a user arrives from a different controller than the last one. A browser is
 * taken out of the hosting Panel when its user is added, and is put into the Panel through Attach.
 * The WebViewHost can reach Attach because the constructor registers this panel as its container.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using WebAppTester.Core;

namespace WebAppTester.UI;

public class BrowserPanel : BasePanel, IWebViewContainer, ITestUserCatalog
{
    private readonly WebViewHost _webViewHost;
    private readonly WebViewPool _webViewPool;
    private WebViewUserView _selectedUser;
    private Guid? _lastControllerId;
    private IUIThread _uiThread;

    public BrowserPanel(WebViewHost webViewHost, WebViewPool webViewPool)
    {
        _webViewHost = webViewHost;
        _webViewPool = webViewPool;
        _webViewHost.Container = this;
        _uiThread = Services.GetService<IUIThread>();

        Users = new ObservableCollection<WebViewUserView>();
        ClearCommand = new Command(ClearAsync);
    }

    public Command ClearCommand { get; }
    public ObservableCollection<WebViewUserView> Users { get; }

    public WebViewUserView SelectedUser
    {
        get => _selectedUser;
        set
        {
            // The same-value guard skips both the visibility sweep and the change notification.
            if (_selectedUser == value) return;
            _selectedUser = value;

            foreach (var item in Users.Where(a => a.WebView is not null))
                item.WebView!.Visibility = item == _selectedUser ? Visibility.Visible : Visibility.Collapsed;

            OnPropertyChanged(nameof(SelectedUser));
        }
    }

    public async Task AddUserAsync(ITestUser user, WebView2? webView)
    {
        await _uiThread.ExecuteAsync(() =>
        {
            // The first user of each new controller clears the list, so one run's users never mix
            // with an earlier run's.
            if (user.Controller.Id != _lastControllerId)
            {
                Users!.Clear();
                _lastControllerId = user.Controller.Id;
            }

            if (webView is not null)
            {
                // The browser is hidden, not collapsed, until its user is picked through
                // SelectedUser.
                webView.Visibility = Visibility.Hidden;
                if (webView.Parent == Panel) Panel!.Children.Remove(webView);
            }

            Users!.Add(new WebViewUserView
            {
                User = user,
                WebView = webView
            });
        });
    }

    public Task AddUserAsync(ITestUser user) => AddUserAsync(user, null);

    public async Task RemoveUserAsync(ITestUser user)
    {
        await _uiThread.ExecuteAsync(() =>
        {
            var item = Users.FirstOrDefault(a => a.User == user);
            if (item is not null)
            {
                // The user is marked as finished rather than removed. A TotalTime of 12.345 shows
                // as "✓ (12.3 sec) ", and a missing metric gives "✓ ( sec) ".
                var metric = user.Metrics.FirstOrDefault(a => a.Name == "TotalTime");
                item.Status = $"✓ ({metric?.Value.ToString("0.0")} sec) ";
            }
        });
    }

    public async Task ClearAsync()
    {
        Users!.Clear();
        await _webViewPool.ClearAsync();
    }

    public void Attach(WebView2 webView)
    {
        if (Panel is not null && !Panel.Children.Contains(webView))
            Panel.Children.Add(webView);
    }

    public System.Windows.Controls.Panel? Panel { get; set; }
}
