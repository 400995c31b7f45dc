namespace PeakQuickBoard;

/// <summary>Language of the mod's interface, as the settings file shows it.</summary>
internal enum Language
{
    English,
    Francais
}
