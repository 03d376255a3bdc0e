/*
 * Keeps one process-wide configuration built by a generic host. It layers built-in defaults, an
 * optional appsettings.json and command-line arguments, and later sources override earlier ones
 * for the same key. Initialize builds or replaces that host under a lock. The private Instance
 * getter builds it with no arguments on first use, so a read made before Initialize fixes the
 * settings unless Initialize is later called with overrideExisting. GetSetting and
 * GetBooleanSetting read keys from whichever instance is current.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace PeltaRo.Settings
{
    public class SettingsGetter
    {
        private static SettingsGetter? _instance;

        private readonly IHost _host;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Lowest-priority values: they are added first, so a file or command-line entry with the
        /// same key replaces them.
        /// </summary>
        private readonly Dictionary<string, string> _defaultOptions = new()
        {
            { "compilationTimeoutsSeconds", "3600" },
            { "logLevel", "Info" },
            { "obfuscate", "true" },
            {"analysisLevel", "Basic" },
            {"unitTestPathPartPattern", @"(test|tests|unittests|unit-tests|nunit|xunit)(\.|$)" }
        };

        private SettingsGetter(string[] args)
        {
            _host = Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    config.AddInMemoryCollection(_defaultOptions);
                    config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                    config.AddCommandLine(args);
                })
                .Build();

            _configuration = _host.Services.GetRequiredService<IConfiguration>();
        }

        public static void Initialize(string[] args, bool overrideExisting = false)
        {
            lock (_lock)
            {
                // The old host is disposed before it is dropped; without the override flag an
                // existing instance is kept and the new args are ignored.
                if (overrideExisting)
                {
                    _instance?._host.Dispose();
                    _instance = null;
                }
                if (overrideExisting || _instance == null)
                {
                    _instance = new SettingsGetter(args);
                }
            }
        }

        private static SettingsGetter Instance
        {
            get
            {
                // This check is made outside the lock, but Initialize checks again inside it, so
                // two racing first reads still build only one instance.
                if (_instance == null)
                {
                    Initialize([], overrideExisting: false);
                }
                return _instance!;
            }
        }

        /// <summary>
        /// Static initializers run before any static method, so Initialize can lock on this field
        /// even though it is declared after Initialize.
        /// </summary>
        private static readonly object _lock = new();

        public static string? GetSetting(string name)
        {
            return Instance._configuration[name];
        }

        public static bool GetBooleanSetting(string name)
        {
            var value = Instance._configuration[name];
            // A missing key or any text other than true or false (case-insensitive) gives false;
            // for example "yes" gives false and "TRUE" gives true.
            return bool.TryParse(value, out bool result) && result;
        }
    }
}
