/*
 * Lists five game channels, numbered 0 through 4 in declaration order.
 */
namespace BrameRen.Models;

public enum GameChannel
{
    Live,
    Test,
    Legacy,
    Internal,
    Install,
}
