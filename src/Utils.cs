/*
 * UI helpers: brushes from colour strings, FontAwesome SVG icons, and InvokeUI. InvokeUI runs work
 * on the application dispatcher, directly when the caller is already on it and otherwise queued at
 * Background priority.
 */
using FontAwesome5;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WebAppTester.UI
{
    public static class Utils
    {
        static BrushConverter _converter = new BrushConverter();

        public static Brush Color(string hex)
        {
            return (Brush)_converter.ConvertFrom(hex);
        }

        public static SvgAwesome CreateIcon(EFontAwesomeIcon icon, Brush color)
        {
            return new SvgAwesome() { Icon = icon, Foreground = color};
        }

        public static async Task InvokeUI(Action action)
        {
            // Running inline on the UI thread skips the queue and its Background priority.
            if (Application.Current.Dispatcher == Dispatcher.CurrentDispatcher)
                action();
            else
                await Application.Current.Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background);
        }

        public static async Task InvokeUI(Func<Task> action)
        {
            // Wraps the task in one that returns a dummy result, so the generic overload does the
            // dispatching.
            await InvokeUI(async () => { await action(); return true; });
        }

        public static async Task<TResult> InvokeUI<TResult>(Func<Task<TResult>> action)
        {
            if (Application.Current.Dispatcher == Dispatcher.CurrentDispatcher)
                return await action();

            // The dispatcher call does not wait for the awaited work to finish, so the completion
            // source carries the real result or exception back to the caller.
            var taskResult = new TaskCompletionSource<TResult>();
            Application.Current.Dispatcher.Invoke(async () =>
             {
                 try
                 {
                     TResult result = await action();
                     taskResult.SetResult(result);
                 }
                 catch (Exception ex)
                 {
                     taskResult.SetException(ex);
                 }
             }, System.Windows.Threading.DispatcherPriority.Background);

           return await taskResult.Task;
        }
    }
}
