using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WebAppTester.UI;

/// <summary>
/// Writes the log into the log panel's text box, one line per message coloured by level, and
/// progress into its bar. Messages that come before the panel is shown wait for it.
/// </summary>
public class UIProgressLogger : BaseUIRetainLogger
{
    private RichTextBox? _richText;
    private ProgressBar? _progressBar;
    private readonly List<LogMessage> _pending = new();

    public void Init(RichTextBox richText, ProgressBar progressBar)
    {
        _richText = richText;
        _progressBar = progressBar;
        _richText.Document.Blocks.Clear();
        UpdateMessages(_pending.ToArray());
        _pending.Clear();
    }

    protected override void UpdateMessages(IList<LogMessage> messages)
    {
        if (_richText is null)
        {
            _pending.AddRange(messages);
            return;
        }

        foreach (var message in messages)
        {
            var brush = message.Level switch
            {
                LogLevel.Error => Brushes.Red,
                LogLevel.Warning => Brushes.DarkOrange,
                _ => Brushes.Black
            };
            _richText.Document.Blocks.Add(new Paragraph(new Run($"{message.Date:HH:mm:ss} {message.Text}"))
            {
                Margin = new Thickness(0),
                Foreground = brush
            });
        }
        _richText.ScrollToEnd();
    }

    /// <summary>
    /// A total of 0 with current 1 is a task of unknown length.
    /// </summary>
    protected override void UpdateProgress(double current, double total, string message)
    {
        if (_progressBar is null)
            return;

        _progressBar.IsIndeterminate = total == 0 && current == 1;
        _progressBar.Maximum = total > 0 ? total : 1;
        _progressBar.Value = total > 0 ? current : 0;
        _progressBar.ToolTip = message;
    }
}
