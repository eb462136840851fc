/*
 * Immutable news entry that CanShow checks against a show/hide window in Unix seconds; the Bitmap
 * property is skipped by JSON.
 */
using System;
using System.Text.Json.Serialization;
using Avalonia.Media.Imaging;

namespace BrameRen.Models;

public sealed record NewsItem(
    string TitleText,
    string DescriptionText,
    long ShowTimestamp,
    long HideTimestamp,
    Uri LinkUrl,
    Uri ImageUrl,
    bool IsPinned,
    string? BackgroundColor = null,
    [property: JsonIgnore] Bitmap? Bitmap = null)
{
    public bool CanShow()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Both bounds are inclusive: with Show 100 and Hide 200, times 100 and 200 show, but 201
        // does not.
        return ShowTimestamp <= now && now <= HideTimestamp;
    }
}
