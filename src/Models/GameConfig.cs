/*
 * Immutable settings record: language, DirectX mode, width/height resolution, UI scale and
 * fullscreen flag.
 */
namespace BrameRen.Models;

public sealed record GameConfig(
    GameLanguage Language,
    GameDirectX DirectX,
    (int Width, int Height) Resolution,
    double UiScale,
    bool Fullscreen);
