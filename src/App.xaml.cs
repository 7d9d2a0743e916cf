/*
 * Starts the program. It reads configuration from appsettings.json and the command line, registers
 * the services as singletons, and publishes the container through the static Services class. It
 * then shows the main window with MainView as its data context and starts the local test agent.
 * The container must be published before any service is resolved below.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Broker.Core;
using WebAppTester.Core;
using ZenmetroNext.WebAppTester;

namespace WebAppTester.UI;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Command-line values are added after the JSON file, so they override the same keys.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddCommandLine(e.Args)
            .Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.Configure<AgentBrokerOptions>(configuration.GetSection("AgentBroker"));
        services.Configure<WebViewOptions>(configuration.GetSection("WebView"));
        services.AddSingleton<ProjectManager>();
        services.AddSingleton<PanelManager>();
        services.AddSingleton<SelectionManager>();
        // Components are looked up in these three assemblies.
        services.AddSingleton<IComponentCatalog>(new ComponentCatalog(new[]
        {
            typeof(App).Assembly, typeof(ComponentCatalog).Assembly, typeof(ZenmetroAppActions).Assembly
        }));
        services.AddSingleton<ITestRunner, TestRunner>();
        services.AddSingleton<ITestAgentCatalog, TestAgentCatalog>();
        services.AddSingleton<LocalTestAgent>();
        // Resolves to the same LocalTestAgent singleton, so both types give one shared agent.
        services.AddSingleton<ITestAgent>(sp => sp.GetRequiredService<LocalTestAgent>());
        services.AddSingleton<AgentMessageManager>();
        services.AddSingleton<WebViewHost>();
        services.AddSingleton<WebViewPool>();
        // The browser pool also preloads the resources that local users need.
        services.AddSingleton<ITestUserResources>(sp => sp.GetRequiredService<WebViewPool>());
        services.AddSingleton<IUIThread, DispatcherUIThread>();
        services.AddSingleton<IProgressLogger, UIProgressLogger>();
        services.AddSingleton<MainView>();
        // MainView is also the document manager.
        services.AddSingleton<IDocumentManager>(sp => sp.GetRequiredService<MainView>());
        // Users that run on other agents are listed beside the local ones.
        services.AddSingleton<ITestUserCatalog>(sp => sp.GetRequiredService<MainView>().Browser);
        services.AddSingleton<IDialogs, Dialogs>();
        // Must be set before the GetService calls below, which read this static provider.
        Services.ServiceProvider = services.BuildServiceProvider();

        var mainView = Services.GetService<MainView>();
        MainWindow = new MainWindow { DataContext = mainView };
        // Activated once the window has rendered, when every control, the log's among them, has loaded.
        MainWindow.ContentRendered += (s, e) => mainView.Activate();
        MainWindow.Show();

        // The local agent starts only after the window is shown.
        await Services.GetService<LocalTestAgent>().StartAsync();
    }
}
