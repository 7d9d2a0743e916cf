using Microsoft.Web.WebView2.Wpf;
using WebAppTester.Core;

namespace WebAppTester.UI;

/// <summary>
/// Where the browsers live in the window; the browser panel is the one container.
/// </summary>
public interface IWebViewContainer
{
    void Attach(WebView2 webView);

    Task AddUserAsync(ITestUser user, WebView2? webView);

    Task RemoveUserAsync(ITestUser user);
}

public class WebViewOptions
{
    /// <summary>
    /// The folder that holds one browser profile per pooled browser.
    /// </summary>
    public string ProfileRoot { get; set; } = "Profiles";
}
