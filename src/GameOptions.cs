/*
 * Reports whether a version string parses as below 1.13; unparsable ones never do.
 */
namespace IxmeTia;

internal static class GameOptions
{
    private static bool UsesLegacyLocaleCode(string version)
    {
        return Version.TryParse(version, out var parsed) &&
               parsed < new Version(1, 13);
    }
}
