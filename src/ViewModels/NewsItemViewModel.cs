/*
 * Wraps one news item for display. The item's text, image and colour pass through as bindable
 * properties, and the Open command hands the item's link to the shell so that the system's default
 * handler opens it.
 */
using System.Diagnostics;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using BrameRen.Models;

namespace BrameRen.ViewModels;

public partial class NewsItemViewModel(NewsItem item)
{
    public string Title => item.TitleText;
    public string Summary => item.DescriptionText;
    public bool HasSummary => !string.IsNullOrWhiteSpace(item.DescriptionText);
    public Bitmap? Image => item.Bitmap;
    public bool HasImage => item.Bitmap is not null;

    // A colour that does not parse gives no overlay rather than failing the whole news list.
    public IBrush? OverlayBrush { get; } = Color.TryParse(item.BackgroundColor, out var color) ? new SolidColorBrush(color) : null;
    public bool HasOverlay => OverlayBrush is not null;

    public double ItemHeight => 96;
    public double ImageSize => 96;

    /// <summary>
    /// UseShellExecute lets a URL, not just an executable, be started.
    /// </summary>
    [RelayCommand]
    private void Open() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = item.LinkUrl.ToString(),
            UseShellExecute = true,
        });
}
