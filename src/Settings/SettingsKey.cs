/*
 * Holds the analysis level choices and the string keys under which settings are stored.
 */
namespace PeltaRo.Settings
{
    /// <summary>
    /// Basic is the default zero value.
    /// </summary>
    public enum AnalysisLevel
    {
        Basic, Thorough
    }

    public static class SettingKeys
    {
        public const string CompilationTimeoutsSeconds = "compilationTimeoutsSeconds";
        public const string LogLevel = "logLevel";
        public const string CaldetecObfuscate = "obfuscate";
        public const string OutputDirectory = "outputDirectory";
        public const string OutputFileName = "outputFileName";
        /// <summary>
        /// Shares its name with the AnalysisLevel enum above, so code in this namespace tells them
        /// apart as SettingKeys.AnalysisLevel.
        /// </summary>
        public const string AnalysisLevel = "analysisLevel";
        public const string UnitTestPathPartPattern = "unitTestPathPartPattern";

    }
}
