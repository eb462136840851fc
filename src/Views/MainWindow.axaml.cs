using Avalonia.Controls;
using BrameRen.ViewModels;

namespace BrameRen.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is not MainViewModel viewModel) return;

        viewModel.RequestHide += Hide;
        viewModel.RequestClose += Close;
        // The update runs at every start, once the window is there to show its progress and
        // dialogs.
        viewModel.UpdateCommand.Execute(null);
    }
}
