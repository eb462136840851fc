/*
 * Loads the news panel's items in the background as soon as the view model is built, and splits
 * each arriving manifest's showable items into pinned ones and the rest for the carousel. The
 * flags and status text the view binds to are derived from these lists and raised along with them.
 * This lets the view switch between the loading text, the lists and the empty or error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using BrameRen.Models;
using BrameRen.Services;

namespace BrameRen.ViewModels;

public partial class NewsViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStaticNews))]
    private IReadOnlyList<NewsItemViewModel> staticNewsItems = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCarousel))]
    private IReadOnlyList<NewsItemViewModel> newsItems = [];

    [ObservableProperty] private bool isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? statusMessage = "Loading news...";

    public bool ShowStaticNews => StaticNewsItems.Count > 0;
    public bool ShowCarousel => NewsItems.Count > 0;
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    public NewsViewModel()
    {
        // Not awaited, as MainViewModel starts LoadGameConfig: the news fill in when they arrive.
        _ = LoadNews();
    }

    private async Task LoadNews()
    {
        try
        {
            // Each manifest that arrives (local, cached, then the server's) replaces what is shown.
            await foreach (var manifest in NewsService.GetManifest())
            {
                var items = manifest.Items.Where(item => item.CanShow()).ToList();
                StaticNewsItems = items.Where(item => item.IsPinned).Select(item => new NewsItemViewModel(item)).ToList();
                NewsItems = items.Where(item => !item.IsPinned).Select(item => new NewsItemViewModel(item)).ToList();
                // An empty manifest arriving after a full one clears both lists and brings the
                // empty message back.
                StatusMessage = items.Count == 0 ? "No news at the moment" : null;
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while loading news");
            // Loading ends on failure too, so the view leaves its loading state either way.
            IsLoading = false;
            // News already shown from an earlier manifest stays in place.
            if (!ShowStaticNews && !ShowCarousel)
                StatusMessage = "News could not be loaded";
        }
    }
}
