/*
 * Modal PIN prompt: confirming stores the trimmed password in Pin and sets DialogResult true,
 * while cancelling sets false and leaves Pin empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>简单的 PIN 输入框。</summary>
public partial class GuardianPinWindow : Window
{
    internal GuardianPinWindow(string title, string prompt)
    {
        InitializeComponent();
        TitleText.Text = title;
        PromptText.Text = prompt;
        Loaded += (_, _) => PinBox.Focus();
    }

    public string Pin { get; private set; } = "";

    private void ConfirmClicked(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input keeps the dialog open and shows an error instead.
        if (PinBox.Password.Trim().Length == 0) { ErrorText.Text = "请输入 PIN。"; return; }
        Pin = PinBox.Password.Trim();
        DialogResult = true;
    }

    private void CancelClicked(object sender, RoutedEventArgs e) => DialogResult = false;
}
