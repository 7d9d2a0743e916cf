/*
 * Builds the explorer's top-level items by instantiating every catalog component registered as
 * IRootItemView, ordering them by SortPosition and making this panel their parent.
 */
namespace WebAppTester.UI;

public class ExplorerPanel : BasePanel, IExplorer, IItemContainer
{
    public ExplorerPanel()
    {
        var catalog = Services.GetService<IComponentCatalog>();
        var items = catalog.GetComponents(typeof(IRootItemView))
            .Select(a => (ItemView)catalog.GetOrCreateInstance(a));
        
        Root = items.OrderBy(a => ((IRootItemView)a).SortPosition).ToArray();

        foreach (var item in Root)
            item.Parent = this;
    }

    public ItemView[] Root { get; }
}
