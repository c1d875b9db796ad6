/*
 * Starts and stops one shared loader for the Revit host process. Start builds the loader from the
 * root directory, Revit year and channel, runs its startup and keeps it only when startup
 * succeeds. Shutdown runs the kept loader's shutdown and clears the state even if that call
 * throws. Both methods take the same lock, so a repeated Start before Shutdown does nothing, and a
 * Start after Shutdown builds a new loader.
 */
using Autodesk.Revit.UI;

namespace AltaFen
{
    public static class EntryPoint
    {
        private static readonly object Sync = new object();
        private static QuaviBex.LoaderApp _loader;
        private static bool _started;

        public static void Start(UIControlledApplication application, string rootDir, int revitYear, string channel)
        {
            if (application == null)
            {
                throw new System.ArgumentNullException(nameof(application));
            }

            lock (Sync)
            {
                if (_started)
                {
                    return;
                }

                var loader = new QuaviBex.LoaderApp(new QuaviBex.LoaderStartupContext(rootDir, revitYear, channel));
                var result = loader.OnStartup(application);
                // A failed startup throws before the loader is stored, so _started stays false and
                // a later Start call tries again with a fresh loader.
                if (result != Result.Succeeded)
                {
                    throw new System.InvalidOperationException($"{nameof(AltaFen)}.{nameof(QuaviBex.LoaderApp)}.OnStartup returned {result}.");
                }

                _loader = loader;
                _started = true;
            }
        }

        public static void Shutdown(UIControlledApplication application)
        {
            if (application == null)
            {
                return;
            }

            lock (Sync)
            {
                if (!_started || _loader == null)
                {
                    return;
                }

                try
                {
                    _loader.OnShutdown(application);
                }
                finally
                {
                    _loader = null;
                    _started = false;
                }
            }
        }
    }
}
