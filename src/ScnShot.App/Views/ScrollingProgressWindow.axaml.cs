/*
 * Builds the window from its markup and keeps the status text block that progress updates write
 * to.
 */
using Avalonia.Controls;

namespace ScnShot.App.Views;

public partial class ScrollingProgressWindow
{
    private readonly TextBlock? _statusLabel;

    public ScrollingProgressWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent because the named control exists only once the markup
        // loads; if none is found, the field stays null and progress updates are skipped.
        _statusLabel = this.FindControl<TextBlock>("StatusLabel");
    }
}
