using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute(null, false)]
    public class SetCookiesActionEditor : BaseItemEditor<SetCookiesAction>
    {
        /// <summary>
        /// Editor picked for SetCookiesAction values; the only setting here is the title.
        /// </summary>
        public SetCookiesActionEditor(SetCookiesAction value) 
            : base(value)
        {
            Title = "Cookies";
        }
    }
}
