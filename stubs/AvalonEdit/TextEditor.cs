// Stand-in for AvalonEdit's TextEditor (the library is not served here): a plain multi-line text
// box whose text changes reach OnTextChanged, as the program's bindable editor expects.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : ContentControl
{
    private readonly TextBox _textBox;

    public TextEditor()
    {
        _textBox = new TextBox { AcceptsReturn = true, AcceptsTab = true, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        _textBox.TextChanged += (s, e) => OnTextChanged(EventArgs.Empty);
        Content = _textBox;
    }

    public string Text
    {
        get => _textBox.Text;
        set => _textBox.Text = value;
    }

    protected virtual void OnTextChanged(EventArgs e)
    {
    }
}
