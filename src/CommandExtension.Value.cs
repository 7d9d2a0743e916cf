namespace WebAppTester.UI
{
    public partial class CommandExtension
    {
        /// <summary>
        /// The catalog's shared command of this name.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var catalog = Services.GetService<IComponentCatalog>();
            return catalog.GetOrCreateInstance(catalog.GetComponents(typeof(Command)).First(a => a.Name == Name));
        }
    }
}
