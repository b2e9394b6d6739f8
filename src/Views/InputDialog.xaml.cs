/*
 * Asks for one line of text. With a confirm keyword, OK stays disabled until exactly that word is
 * typed, so a destructive step needs a deliberate answer; requireKeyword without a keyword only
 * asks for some text. The caller reads DialogResult and ResponseText after it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinFixCleanPortable.Views;

public partial class InputDialog : Window
{
    private readonly string? _confirmKeyword;
    private readonly bool _requireKeyword;

    /// <summary>The trimmed text, set when OK closes the window.</summary>
    public string ResponseText { get; private set; } = string.Empty;

    public InputDialog(string title, string prompt, string defaultText, string? confirmKeyword = null, bool requireKeyword = false)
    {
        InitializeComponent();
        _confirmKeyword = string.IsNullOrEmpty(confirmKeyword) ? null : confirmKeyword;
        _requireKeyword = requireKeyword;

        Title = title;
        PromptText.Text = prompt;
        if (_confirmKeyword != null)
        {
            KeywordHint.Text = $"Type {_confirmKeyword} to confirm:";
            KeywordHint.Visibility = Visibility.Visible;
        }
        InputBox.Text = defaultText;
        UpdateOk();
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private bool IsAnswerAccepted()
    {
        string text = InputBox.Text.Trim();
        if (_confirmKeyword != null) return text == _confirmKeyword;
        return !_requireKeyword || text.Length > 0;
    }

    private void UpdateOk() => OkBtn.IsEnabled = IsAnswerAccepted();

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateOk();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // IsDefault lets Enter click OK, and a disabled OK ignores Enter, so this runs only for an
        // accepted answer.
        if (!IsAnswerAccepted()) return;
        ResponseText = InputBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
