/*
 * Names three DirectX versions, each with an explicit value, spaced 256 apart.
 */
namespace BrameRen.Models;

public enum GameDirectX
{
    DirectX9 = 768,
    DirectX10 = 1024,
    DirectX11 = 1280,
}
