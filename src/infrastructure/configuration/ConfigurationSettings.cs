/*
 * Holds the options and assembly details a shim is built from. TokenReplacer reads every public
 * property by reflection, so each property, including the read-only shim version, can fill a
 * [[Name]] token.
 */
namespace shimgenerator.infrastructure.configuration
{
    /// <summary>
    /// What the shim is made from. The assembly details keep these defaults when the target gives none.
    /// </summary>
    public sealed class ConfigurationSettings
    {
        public string OutputPath { get; set; }
        public string PathToExecutable { get; set; }
        public string PathForIcon { get; set; }
        public string ExecutableCommand { get; set; }
        public bool IsGui { get; set; }
        public bool Debug { get; set; }

        public string AssemblyTitle { get; set; } = "shim";
        public string AssemblyDescription { get; set; } = "shim";
        public string AssemblyCompany { get; set; } = string.Empty;
        public string AssemblyProduct { get; set; } = "shim";
        public string AssemblyCopyright { get; set; } = string.Empty;
        public string AssemblyTrademark { get; set; } = string.Empty;
        public string AssemblyVersion { get; set; } = "1.0.0.0";
        public string AssemblyFileVersion { get; set; } = "1.0.0.0";
        public string AssemblyInformationalVersion { get; set; } = "1.0.0.0";

        public string ShimInformationalVersion { get; } = typeof(ConfigurationSettings).Assembly.GetName().Version.ToString(3);
    }
}
