/*
 * Holds a display label paired with a value of any type, compared by both.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using Serilog;
using BrameRen.Models;
using BrameRen.Services;

namespace BrameRen.ViewModels;

public sealed record ConfigOption<T>(string Label, T Value)
{
    /// <summary>
    /// Replaces the record's generated member listing, so text output shows only Label.
    /// </summary>
    public override string ToString() => Label;
}
