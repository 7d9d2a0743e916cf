/*
 * Shares the browser container so browser code can reach it.
 */
namespace WebAppTester.UI
{
    public class WebViewHost
    {
        public IWebViewContainer? Container { get; set; }
    }
}
