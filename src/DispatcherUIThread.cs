/*
 * Gives IUIThread callers UI-thread execution by forwarding both overloads to Utils.InvokeUI and
 * returning its task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace WebAppTester.UI
{
    public class DispatcherUIThread : IUIThread
    {
        public Task<T> ExecuteAsync<T>(Func<Task<T>> action)
        {
            return Utils.InvokeUI(action);
        }

        public Task ExecuteAsync(Action action)
        {
            return Utils.InvokeUI(action);
        }
    }
}
