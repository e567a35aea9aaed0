/*
 * Collects the file names of the template resources as compile-time constants. Renaming a file
 * under templates/ means changing the matching string here, because each name must match the
 * embedded resource exactly.
 */
namespace shimgenerator
{
    /// <summary>
    /// The names of the resources embedded from templates/.
    /// </summary>
    public static class SourceFileNames
    {
        public const string ApplicationTemplate = "Shim.template";
        public const string ApplicationAssemblyInfo = "AssemblyInfo.template";
        public const string AssemblyRegistrationTemplate = "AssemblyRegistration.txt";
        public const string AssemblyRegistrationHelper = "AssemblyRegistrationHelper.template";
        public const string IconFileName = "shim.ico";
    }
}
