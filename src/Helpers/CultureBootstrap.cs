using System.Globalization;

namespace RenbeNia.Helpers;

// Verifies that the current culture and UI culture can be re-created; if either cannot,
// the process falls back to en-US.
public static class CultureBootstrap
{
    public static void EnsureUsableCulture()
    {
        try
        {
            // Re-creating by name throws when the culture cannot be constructed, which sends
            // control to the en-US fallback below.
            _ = new CultureInfo(CultureInfo.CurrentCulture.Name);
            _ = new CultureInfo(CultureInfo.CurrentUICulture.Name);
            return;
        }
        catch
        {
        }

        // The fallback is best effort; if even en-US cannot be set, startup goes on with whatever
        // culture is current.
        try
        {
            var fallback = new CultureInfo("en-US");
            CultureInfo.CurrentCulture = fallback;
            CultureInfo.CurrentUICulture = fallback;
            // The defaults cover threads created later, which would not inherit the values set on
            // the current thread.
            CultureInfo.DefaultThreadCurrentCulture = fallback;
            CultureInfo.DefaultThreadCurrentUICulture = fallback;
        }
        catch
        {
        }
    }
}
