/*
 * Sets the default formatting and UI culture for threads from a culture name, and records that
 * name in a static field.
 */
using System.Globalization;

namespace PeltaRo.Logging;

public class GlobalizationUpdater
{
    public GlobalizationUpdater()
    {
    }

    public void setCultureForAllThreads(string culture)
    {
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture);
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
        GlobalizationUpdater.cultureSelected = culture;
    }

    private static string? cultureSelected = null;
}
