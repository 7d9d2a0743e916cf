/*
 * Pools WebView2 browser controls so test users can reuse them instead of creating a browser for
 * each session. Each instance has an index that names its own profile folder under the configured
 * root. Its Owner marks who holds it, with null meaning free. GetAsync and PreloadAsync create or
 * reuse browsers on the UI thread. ReleaseAsync either frees an instance for reuse or disposes and
 * removes it, and ClearAsync disposes them all. Lookups and changes to the list take a lock on it,
 * while browser creation and cache clearing run outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    public class WebViewInstance
    {
        /// <summary>
        /// Position in the pool at creation time, used for the profile folder name and in log
        /// messages.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Null while the instance is free for another user.
        /// </summary>
        public IWebViewOwner? Owner { get; set; }
        public WebView2 WebView { get; set; } = default!;
        public DateTimeOffset CreationTime { get; set; }
    }

    public class WebViewPool: ITestUserResources
    {
        private readonly IList<WebViewInstance> _instances;
        private readonly IOptions<WebViewOptions> _options;
        private readonly IUIThread _uiThread;
        private readonly IProgressLogger _progressLogger;
        private readonly WebViewHost _webViewHost;

        public WebViewPool(IOptions<WebViewOptions> options, IUIThread uiThread, IProgressLogger progressLogger, 
            WebViewHost webViewHost)
        {
            _instances = new List<WebViewInstance>();
            _options = options;
            _uiThread = uiThread;
            _progressLogger = progressLogger;
            _webViewHost = webViewHost;
        }

        
        public async Task PreloadAsync(int count, bool clearCache)
        {
            // Add browsers
            int availCount;
            lock (_instances)
                availCount = _instances.Count(a => a.Owner is null);
            // Only the shortfall is created: with 5 requested and 2 free, 3 new browsers are made.
            // If enough are already free, the loop does not run.
            var toAdd = count - availCount;
            var taskList = new List<Task>();
            for (var i = 0; i < toAdd; i++)
            {
                // A null owner leaves the new browsers free in the pool. They are created in
                // parallel, each on the UI thread.
                taskList.Add(_uiThread.ExecuteAsync(() => CreateAndInitAsync(null, null, clearCache)));
            }
            await Task.WhenAll(taskList);
        }

        protected async Task<CoreWebView2> InitAsync(WebView2 webView, int index)
        {
            _progressLogger.LogMessage("Creating browser " + index);

            // The host container must already be set by this point.
            _webViewHost.Container!.Attach(webView);

            if (!Directory.Exists(_options.Value.ProfileRoot))
                Directory.CreateDirectory(_options.Value.ProfileRoot);

            // Each index gets its own folder, for example index 2 gives "User 2" under the profile
            // root, so pooled browsers keep separate cookies and cache.
            var profileDir = Path.GetFullPath(Path.Combine(_options.Value.ProfileRoot, $"User {index}"));

            var browserEnv = await CoreWebView2Environment.CreateAsync(null, profileDir, new CoreWebView2EnvironmentOptions());

            await webView.EnsureCoreWebView2Async(browserEnv);

            return webView.CoreWebView2;
        }

        /// <summary>
        /// A null instance creates a new browser with its own profile. Otherwise the existing core
        /// is reused. A new instance takes its owner when it is listed, so no other user is handed
        /// it while it initializes.
        /// </summary>
        protected async Task<WebViewInstance> CreateAndInitAsync(WebViewInstance? instance, IWebViewOwner? owner, bool clearCache)
        {
            CoreWebView2 coreWebView;
            if (instance is null)
            {
                lock (_instances)
                {
                    // Index is the list count read under the same lock, so creations running at
                    // the same time get distinct indexes.
                    instance = new WebViewInstance
                    {
                        CreationTime = DateTimeOffset.Now,
                        WebView = new WebView2(),
                        Index = _instances.Count,
                        Owner = owner,
                    };
                    _instances.Add(instance);
                }
                coreWebView = await InitAsync(instance.WebView, instance.Index);
            }
            else
                coreWebView = instance.WebView.CoreWebView2;
            if (clearCache)
            {
                _progressLogger.LogMessage("Clear cache for " + instance.Index);
                await coreWebView.Profile.ClearBrowsingDataAsync();
            }
            // For a reused instance GetAsync already set the owner, so this only repeats it.
            instance.Owner = owner;
            return instance;
        }

        /// <summary>
        /// Reuses the first free instance, taken under the lock so two users never share it. When
        /// none is free, null is passed on, which creates a new one.
        /// </summary>
        public async Task<WebView2> GetAsync(IWebViewOwner owner, bool clearCache)
        {
            WebViewInstance? instance;

            lock (_instances)
            {
                instance = _instances.FirstOrDefault(a => a.Owner == null);
                if (instance != null)
                    instance.Owner = owner;
            }
#pragma warning disable CS8604 // Possible null reference argument.
            // When no free instance was found, instance is null here, and a new browser is created
            // for this owner.
            instance = await _uiThread.ExecuteAsync(() => CreateAndInitAsync(instance, owner, clearCache));
#pragma warning restore CS8604 // Possible null reference argument.
            return instance.WebView;
        }

        public async Task ReleaseAsync(WebView2 webView, bool dispose = false)
        {
            WebViewInstance? instance;

            lock (_instances)
            {
                // A control that is not in the pool is ignored.
                instance = _instances.FirstOrDefault(a => a.WebView == webView);
            }
            if (instance is not null)
            {
                if (dispose)
                {
                    await _uiThread.ExecuteAsync(() => instance.WebView.Dispose());

                    lock (_instances)
                    {
                        _instances.Remove(instance);
                    }
                }
                else
                    instance!.Owner = null;
            }
        }

        public async Task ClearAsync()
        {
            // Each pass disposes the first instance and removes it from the list, until the list
            // is empty.
            while (_instances.Count > 0)
                await ReleaseAsync(_instances.First().WebView, true);
        }
    }
}
