/// <summary>
/// Exposes two version strings as internal compile-time constants.
/// </summary>
class DigipeaterGUI_ProcessedByFody
{
    internal const string FodyVersion = "6.6.3.0";
    internal const string Costura = "5.7.0";
}
