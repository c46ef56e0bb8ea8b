/*
 * WPF dialog for floor creation that binds to FloorsCreateViewModel, sets the Revit main window as
 * its owner and keeps its size and position between openings through FloorsCreateWindowSettings.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.FloorsCreate;

namespace sootvetstvie;

public partial class FloorsCreateWindow : Window
{
    public FloorsCreateWindow(FloorsCreateViewModel viewModel, IntPtr revitHandle)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The view model closes the dialog through this callback; setting DialogResult requires
        // that the window was opened with ShowDialog.
        viewModel.CloseWindow = accepted =>
        {
            DialogResult = accepted;
            Close();
        };

        // Making the Revit main window the owner keeps this dialog in front of it.
        new WindowInteropHelper(this).Owner = revitHandle;
        RestoreGeometry();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Size and position are truncated to integers and saved on every close, whether accepted
        // or not.
        FloorsCreateWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
        FloorsCreateWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
        FloorsCreateWindowSettings.Default.Save();
        base.OnClosed(e);
    }

    private void RestoreGeometry()
    {
        // A stored zero width or height leaves the size from XAML in place.
        if (FloorsCreateWindowSettings.Default.FormSize.Width > 0)
        {
            Width = FloorsCreateWindowSettings.Default.FormSize.Width;
        }

        if (FloorsCreateWindowSettings.Default.FormSize.Height > 0)
        {
            Height = FloorsCreateWindowSettings.Default.FormSize.Height;
        }

        // Position is restored when either coordinate is positive. A saved (0, 300) still sets
        // Left to 0 and Top to 300, while (0, 0) keeps the default placement.
        if (FloorsCreateWindowSettings.Default.FormLocation.X > 0 || FloorsCreateWindowSettings.Default.FormLocation.Y > 0)
        {
            Left = FloorsCreateWindowSettings.Default.FormLocation.X;
            Top = FloorsCreateWindowSettings.Default.FormLocation.Y;
        }
    }
}
