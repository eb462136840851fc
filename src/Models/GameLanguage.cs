/*
 * Names four locales in language_REGION form, numbered 0 through 3.
 */
namespace BrameRen.Models;

public enum GameLanguage
{
    en_US,
    de_DE,
    fr_FR,
    ru_RU,
}
