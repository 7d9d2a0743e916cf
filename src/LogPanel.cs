/*
 * Hosts the UI log. A single toggle command turns it on or off, and that setting is kept in the
 * panel state under IsActive.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using FontAwesome5;
using WebAppTester.Core;

namespace WebAppTester.UI;

public class LogPanel : BasePanel
{
    private UIProgressLogger? _logger;

    public LogPanel()
    {
        Title = "Log";
    }

    /// <summary>
    /// This must run before the parameterless Init, which returns false while no logger is set. The
    /// registered IProgressLogger has to be a UIProgressLogger, or the cast throws.
    /// </summary>
    public void Init(RichTextBox richText, ProgressBar progressBar)
    {
        _logger = (UIProgressLogger)Services.GetService<IProgressLogger>();
        _logger.Init(richText, progressBar);
    }

    public override bool Init() => _logger is null? false: base.Init();

    protected void ActivateLog(bool isActive)
    {
        if (_logger != null)
            _logger.IsActive = isActive;
        SaveState();
    }

    /// <summary>
    /// Commands[0] is the toggle, the only command CreateCommands yields, so the restored IsActive
    /// value is set on that toggle.
    /// </summary>
    protected override void SetStateWork(StateContext ctx, Dictionary<string, object?>? state)
    {
        ((ToggleCommand)Commands[0]).IsActive = state.Value<bool>("IsActive");
        base.SetStateWork(ctx, state);
    }

    protected override void GetStateWork(StateContext ctx, Dictionary<string, object?> state)
    {
        // Requires that Init(RichTextBox, ProgressBar) has already set the logger.
        state["IsActive"] = _logger!.IsActive;
        base.GetStateWork(ctx, state);
    }

    protected override IEnumerable<Command> CreateCommands()
    {
        yield return new ToggleCommand(ActivateLog)
        {
            IsActive = true,
            Icon = Utils.CreateIcon((EFontAwesomeIcon)63, Brushes.SlateGray)
        };
    }
}
