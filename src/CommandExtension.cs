/*
 * XAML markup extension that carries a command name, given either as the constructor argument or
 * as the Name property.
 */
using System.Windows.Input;
using System.Windows.Markup;

namespace WebAppTester.UI
{
    [MarkupExtensionReturnType(typeof(ICommand))]
    public partial class CommandExtension: MarkupExtension
    {
        public CommandExtension() { }

        public CommandExtension(string name)
        {
            Name = name;
        }

        [ConstructorArgument("name")]
        public string Name { get; set; }
    }
}
