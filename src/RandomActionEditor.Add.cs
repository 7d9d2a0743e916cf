/*
 * Adds a new branch to the random action and selects it; the name numbers it by position, so with
 * two branches it is Branch 3.
 */
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public partial class RandomActionEditor
    {
        public void Add()
        {
            var action = new RandomTestAction { Name = $"Branch {Value.Actions.Count + 1}" };
            Value.Actions.Add(action);
            SelectedAction = action;
        }
    }
}
