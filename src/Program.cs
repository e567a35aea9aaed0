/*
 * Builds a small wrapper executable (a shim) around another program and compiles it with the .NET
 * Framework C# compiler. Main runs the steps in order. It parses options into one
 * ConfigurationSettings object and fills in version and GUI details from the target executable. It
 * then writes embedded source templates, with tokens replaced, into a fresh folder under the
 * common application data folder, prepares an icon and calls csc.exe. The settings object is the
 * shared state that the token replacer and the compiler arguments read, so it must be complete
 * before any template is written. Main ends the process with Environment.Exit on each of its
 * paths.
 */
using PeNet;
using shimgenerator;
using Mono.Options;
using shimgenerator.infrastructure.configuration;
using shimgenerator.infrastructure.tokens;
using System;
using System.Diagnostics;
using System.Drawing.IconLib;
using System.Text;
using Microsoft.Win32;
using shimgenerator.infrastructure.commands;
using System.Reflection;

internal sealed class ShimBuildRunner
{
    /// <summary>
    /// Captured once, when the type initializes, so the helpers below restore the colours the
    /// console had at startup, not the colours in use when they were called.
    /// </summary>
    readonly static ConsoleColor BackgroundColor = Console.BackgroundColor;
    readonly static ConsoleColor ForegroundColor = Console.ForegroundColor;

    /// <summary>
    /// PE optional-header subsystem values: 2 is a Windows GUI image and 3 is a Windows console
    /// image. They are compared with the subsystem field that PeNet reads.
    /// </summary>
    private const ushort ImageSubsystemWindowsGui = 2;
    private const ushort ImageSubsystemWindowsCui = 3;

    /// <summary>
    /// Forwards to the private Main, which ends the process with Environment.Exit, so a caller
    /// normally never gets control back.
    /// </summary>
    public static void InvokeMain(string[] args)
    {
        Main(args);
    }

    static void Main(string[] args)
    {
        try
        {
            var configurationSettings = new ConfigurationSettings();

            // May end the process through Usage when help is requested, parsing fails or a
            // required option is missing.
            ConfigureApplicationSettings(configurationSettings, args);

            WriteDebug(configurationSettings, "Output Path: {0}", configurationSettings.OutputPath);
            WriteDebug(configurationSettings, "Path to Executable: {0}", configurationSettings.PathToExecutable);
            WriteDebug(configurationSettings, "Executable Command: {0}", configurationSettings.ExecutableCommand);
            WriteDebug(configurationSettings, "Is GUI: {0}", configurationSettings.IsGui);
            WriteDebug(configurationSettings, "Path for Icon: {0}", configurationSettings.PathForIcon);

            var assembly = Assembly.GetExecutingAssembly();


            // Must run after option parsing, because it reads PathToExecutable and PathForIcon. It
            // must also run before the templates are written, because the token replacer receives
            // the settings it updates.
            UpdateConfigurationSettingsUsingFileInformation(configurationSettings);

            WriteDebug(configurationSettings, "Is GUI: {0}", configurationSettings.IsGui);

            // Used only for logging and to decide whether /platform:x64 is passed to the compiler.
            var is64Bit = Check64Bit();

            WriteDebug(configurationSettings, "Is 64Bit: {0}", is64Bit);

            // The folder is named after the current second (24-hour clock) and a new GUID, so two runs
            // in the same second never share one folder.
            var temporaryDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelsaNia", "shimgen", DateTime.Now.ToString("HHmmss") + "-" + Guid.NewGuid().ToString("N"));

            if (!System.IO.Directory.Exists(temporaryDirectory))
            {
                System.IO.Directory.CreateDirectory(temporaryDirectory);
            }

            WriteDebug(configurationSettings, "Creating temporary directory: {0}", temporaryDirectory);


            WriteDebug(configurationSettings, "Writing source files to temporary directory.");


            // Shim.cs and AssemblyRegistration.txt get their tokens replaced from the settings.
            // AssemblyInfo.cs and AssemblyRegistrationHelper.cs are written exactly as they are
            // stored in the assembly's manifest resources.
            var template = assembly.get_manifest_string(SourceFileNames.ApplicationTemplate);

            template = TokenReplacer.replace_tokens(configurationSettings, template);

            var applicationTemplatePath = System.IO.Path.Combine(temporaryDirectory, "Shim.cs");

            File.write_file(applicationTemplatePath, template);

            var assemblyInfoPath = System.IO.Path.Combine(temporaryDirectory, "AssemblyInfo.cs");

            File.write_file(assemblyInfoPath, assembly.get_manifest_string(SourceFileNames.ApplicationAssemblyInfo));

            var assemblyRegistrationTemplate = assembly.get_manifest_string(SourceFileNames.AssemblyRegistrationTemplate);

            assemblyRegistrationTemplate = TokenReplacer.replace_tokens(configurationSettings, assemblyRegistrationTemplate);

            var assemblyRegistrationTemplatePath = System.IO.Path.Combine(temporaryDirectory, "AssemblyRegistration.txt");

            File.write_file(assemblyRegistrationTemplatePath, assemblyRegistrationTemplate);

            var assemblyRegistrationHelperSource = assembly.get_manifest_string(SourceFileNames.AssemblyRegistrationHelper);

            var assemblyRegistrationHelperPath = System.IO.Path.Combine(temporaryDirectory, "AssemblyRegistrationHelper.cs");

            File.write_file(assemblyRegistrationHelperPath, assemblyRegistrationHelperSource);

            var iconPath = System.IO.Path.Combine(temporaryDirectory, "Icon.ico");

            WriteDebug(configurationSettings, "Writing Icon [{0}] to {1}", configurationSettings.PathForIcon, iconPath);

            var error = false;

            // PathForIcon defaults to the executable path when no --icon was given. Whatever file
            // it names is loaded by MultiIcon and re-saved as a real ICO file, which /win32icon
            // can use.
            if (File.Exists(configurationSettings.PathForIcon))
            {
                WriteDebug(configurationSettings, "File Exists: {0}", configurationSettings.PathForIcon);

                try
                {
                    var multiIcon = new MultiIcon();

                    multiIcon.Load(configurationSettings.PathForIcon);
                    multiIcon.Save(iconPath, MultiIconFormat.ICO);
                }
                catch (Exception exception)
                {
                    error = true;

                    WriteError("{0}Failed to convert icon to ICO: '{1}'. Using default icon.", Environment.NewLine, exception.Message);
                }
            }

            // Falls back to the embedded default icon when the icon file does not exist or its
            // conversion threw.
            if (!File.Exists(iconPath) || error)
            {
                WriteDebug(configurationSettings, "Copying resource icon to destination.");

                File.write_file(iconPath, () => assembly.get_manifest_stream(SourceFileNames.IconFileName));
            }

            // The compiler is looked up under %windir%\Microsoft.NET\Framework, trying v4.0.30319
            // first and then v3.5. If neither exists, the process ends with -1 before any
            // compilation.
            var windowsFolderPath = Environment.ExpandEnvironmentVariables(@"%windir%\Microsoft.NET\Framework");
            var compilerPath = System.IO.Path.Combine(windowsFolderPath, @"v4.0.30319\csc.exe");

            if (!File.Exists(compilerPath))
            {
                var failPath = compilerPath;

                compilerPath = System.IO.Path.Combine(windowsFolderPath, @"v3.5\csc.exe");

                if (!File.Exists(compilerPath))
                {
                    BadExecution("Could not find compiler in paths: {0}, {1}", failPath, compilerPath);
                    Environment.Exit(-1);
                }
            }

            // The reference folder is chosen separately from the compiler, with the same order of
            // preference.
            var sdkFolderPath = System.IO.Path.Combine(windowsFolderPath, @"v4.0.30319");

            if (!System.IO.Directory.Exists(sdkFolderPath))
            {
                sdkFolderPath = System.IO.Path.Combine(windowsFolderPath, @"v3.5");

                if (!System.IO.Directory.Exists(sdkFolderPath))
                {
                    BadExecution("Could not find SDK Folder");
                    Environment.Exit(-1);
                }
            }

            // The finished argument string looks like: /nologo /optimize+ /platform:x64
            // /reference:<sdk>\System.dll ... /out:"<output>" /win32icon:"<temp>\Icon.ico"
            // /res:"<temp>\AssemblyRegistrationHelper.cs",<resource name> /warn:0 followed by the
            // three quoted input files. /platform:x64 appears only when the registry check
            // returned true.
            var commandArguments = new StringBuilder("/nologo /optimize+ ");

            if (is64Bit)
            {
                commandArguments.Append("/platform:x64 ");
            }

            commandArguments.AppendFormat("/reference:{0}\\System.dll ", sdkFolderPath);
            commandArguments.AppendFormat("/reference:{0}\\System.Core.dll ", sdkFolderPath);
            commandArguments.AppendFormat("/reference:{0}\\System.Drawing.dll ", sdkFolderPath);
            commandArguments.AppendFormat("/out:\"{0}\" ", configurationSettings.OutputPath);
            commandArguments.AppendFormat("/win32icon:\"{0}\" ", iconPath);
            // The helper source is embedded as a named resource rather than compiled, while
            // AssemblyRegistration.txt is passed to the compiler as an input file.
            commandArguments.AppendFormat("/res:\"{0}\",VelsaNia.shimgenerator.ShimExecutable.dll.manifest ", assemblyRegistrationHelperPath);
            commandArguments.AppendFormat("/warn:0 \"{0}\" \"{1}\" \"{2}\"", assemblyInfoPath, applicationTemplatePath, assemblyRegistrationTemplatePath);


            // csc's exit code chooses the message below and later becomes this process's exit
            // code.
            var exitCode = CommandExecutor.execute(compilerPath, commandArguments.ToString(), true);

            if (exitCode == 0)
            {
                Console.WriteLine("{0} successfully created.", configurationSettings.OutputPath);
            }
            else
            {
                BadExecution("Compilation of {0} failed.", configurationSettings.OutputPath);
            }


            CopyKernel32DependenciesToShims();

            // The temporary folder is deleted only on this path. The catch block below leaves it
            // in place.
            if (System.IO.Directory.Exists(temporaryDirectory))
            {
                System.IO.Directory.Delete(temporaryDirectory, true);
            }

            Environment.Exit(exitCode);
        }
        catch (Exception exception)
        {
            // Any exception from the steps above, such as I/O, template or registry failures, is
            // reported as fatal and the process exits with 1.
            BadExecution("Error generating shim '{0}': {1}'{2}'.", "VelsaNia", Environment.NewLine, exception.Message);
            CopyKernel32DependenciesToShims();
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Reads Install_Is64Bit from the 32-bit view of the ASP.NET key, and any nonzero value means
    /// 64-bit. A missing key makes OpenSubKey return null, so GetValue throws and the catch returns
    /// false. A missing value converts to 0 and also gives false.
    /// </summary>
    private static bool Check64Bit()
    {
        try
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET"))
            {
                var value = Convert.ToInt32(key.GetValue("Install_Is64Bit"));

                if (value != 0)
                {
                    return true;
                }

                return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fills assembly metadata and the GUI flag from the target executable. Each step catches its
    /// own exceptions and only writes an error, so a bad file never stops the build.
    /// </summary>
    private static void UpdateConfigurationSettingsUsingFileInformation(ConfigurationSettings configurationSettings)
    {

        // GetFullPath resolves a relative path against the current directory. When that file does
        // not exist, the icon path is tried instead.
        var fileToLoad = System.IO.Path.GetFullPath(configurationSettings.PathToExecutable);

        if (!System.IO.File.Exists(fileToLoad))
        {
            fileToLoad = System.IO.Path.GetFullPath(configurationSettings.PathForIcon);
        }

        // Version details and the subsystem are read only from an existing file ending in ".exe".
        // The extension check ignores case, so "APP.EXE" is read too.
        if (System.IO.File.Exists(fileToLoad) && string.Equals(System.IO.Path.GetExtension(fileToLoad), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            FileVersionInfo exeInfo;

            try
            {
                exeInfo = FileVersionInfo.GetVersionInfo(fileToLoad);

                if (!string.IsNullOrWhiteSpace(exeInfo.FileVersion))
                    configurationSettings.AssemblyFileVersion = new Version(exeInfo.FileMajorPart, exeInfo.FileMinorPart, exeInfo.FileBuildPart, exeInfo.FilePrivatePart).ToString();

                if (!string.IsNullOrWhiteSpace(exeInfo.FileVersion))
                    configurationSettings.AssemblyVersion = new Version(exeInfo.FileMajorPart, exeInfo.FileMinorPart, exeInfo.FileBuildPart, exeInfo.FilePrivatePart).ToString();

                // Appends the shim generator's own version. For example, a ProductVersion of "2.4"
                // becomes "2.4 (shimgen v" followed by ShimInformationalVersion and ")".
                if (!string.IsNullOrWhiteSpace(exeInfo.ProductVersion))
                    configurationSettings.AssemblyInformationalVersion = exeInfo.ProductVersion + " (shimgen v" + configurationSettings.ShimInformationalVersion + ")";

                // The file description fills both the description and the title. Blank fields
                // leave the settings' existing values in place.
                if (!string.IsNullOrWhiteSpace(exeInfo.FileDescription))
                    configurationSettings.AssemblyDescription = exeInfo.FileDescription;

                if (!string.IsNullOrWhiteSpace(exeInfo.FileDescription))
                    configurationSettings.AssemblyTitle = exeInfo.FileDescription;

                if (!string.IsNullOrWhiteSpace(exeInfo.CompanyName))
                    configurationSettings.AssemblyCompany = exeInfo.CompanyName;

                if (!string.IsNullOrWhiteSpace(exeInfo.ProductName))
                    configurationSettings.AssemblyProduct = exeInfo.ProductName;

                if (!string.IsNullOrWhiteSpace(exeInfo.LegalCopyright))
                    configurationSettings.AssemblyCopyright = exeInfo.LegalCopyright;

                if (!string.IsNullOrWhiteSpace(exeInfo.LegalTrademarks))
                    configurationSettings.AssemblyTrademark = exeInfo.LegalTrademarks;
            }
            catch (Exception exception)
            {
                WriteError("{0}Failed to retrieve version info: '{1}'.", Environment.NewLine, exception.Message);
            }

            try
            {
                var peFile = new PeFile(fileToLoad);

                var exeSubsystem = peFile.ImageNtHeaders.OptionalHeader.Subsystem;

                var isConsole = exeSubsystem == ImageSubsystemWindowsCui;
                var isWindowed = exeSubsystem == ImageSubsystemWindowsGui;

                // Only a GUI subsystem changes the flag. A console or any other subsystem leaves
                // the value from --gui as it is, so this step can turn IsGui on but never off.
                if (!isConsole && isWindowed)
                {
                    WriteDebug(configurationSettings, "PE File is Windowed Application.");
                    configurationSettings.IsGui = true;
                }
            }
            catch (Exception exception)
            {
                WriteError("{0}Failed to check PE File: '{1}'.", Environment.NewLine, exception.Message);
            }
        }

    }

    /// <summary>
    /// Formats through Console.WriteLine's composite formatting, so literal braces in a message
    /// must be doubled. Only the foreground colour is changed and restored.
    /// </summary>
    private static void WriteDebug(ConfigurationSettings configurationSettings, string message, params object[] args)
    {
        if (configurationSettings.Debug)
        {
            Console.ForegroundColor = ConsoleColor.Gray;

            Console.WriteLine("debug: " + message, args);

            Console.ForegroundColor = ForegroundColor;
        }
    }

    /// <summary>
    /// Sets both colours and then restores both to their startup values, so later output is not
    /// left highlighted.
    /// </summary>
    private static void WriteError(string message, params object[] args)
    {
        Console.BackgroundColor = ConsoleColor.Black;

        Console.ForegroundColor = ConsoleColor.Yellow;

        Console.WriteLine("error: " + message, args);

        Console.ForegroundColor = ForegroundColor;

        Console.BackgroundColor = BackgroundColor;
    }

    /// <summary>
    /// Only prints the message. Callers decide whether to exit, and after a failed compile Main
    /// still cleans up and exits with csc's code.
    /// </summary>
    private static void BadExecution(string description, params object[] args)
    {
        Console.BackgroundColor = ConsoleColor.Red;

        Console.ForegroundColor = ConsoleColor.White;

        Console.WriteLine("fatal: " + description, args);

        Console.ForegroundColor = ForegroundColor;

        Console.BackgroundColor = BackgroundColor;
    }

    private static void CopyKernel32DependenciesToShims()
    {
    }


    /// <summary>
    /// Options ending in "=" take a value. The flag options set true when present, and Mono.Options
    /// passes null for a trailing minus, such as --gui-, which sets them false.
    /// </summary>
    private static void ConfigureApplicationSettings(ConfigurationSettings configurationSettings, string[] args)
    {

        var showHelp = false;

        var options = new OptionSet()
            .Add("?|h|help", "Show help.", v => showHelp = v != null)
            .Add("o=|output=", "Path to output shim for.\nThe filename property will be used to name the exe of the shim.", v => configurationSettings.OutputPath = v)
            .Add("p=|path=", "Path to the executable to wrap inside the shim.", v => configurationSettings.PathToExecutable = v)
            .Add("i=|icon=", "Path to the icon to use on the shim.\nSupported formats are PNG or ICO.\nIf no icon is provided the icon will be grabbed from the path to the executable.", v => configurationSettings.PathForIcon = v)
            .Add("c=|command=", "Command to use when calling the executable. Default is to pass in all arguments when calling the executable. {0} represents the path to the executable.\n\ne.g.\n\n  --command='{0} initialize --force'\n\nGenerates a shim called 'git.exe' which will always call 'git initialize --force'.", v => configurationSettings.ExecutableCommand = v)
            .Add("g|gui", "Mark the shim as a graphical user interface in order to hide the command prompt window.", v => configurationSettings.IsGui = v != null)
            .Add("d|debug", "Display debug output", v => configurationSettings.Debug = v != null);

        try
        {
            // A malformed option, such as --output with no value, goes to Usage, which exits.
            options.Parse(args);
        }
        catch (OptionException)
        {
            Usage(options);
        }

        if (showHelp)
        {
            Usage(options);
        }

        // Usage exits, so the Replace calls below never see a null output path or executable path.
        if (string.IsNullOrWhiteSpace(configurationSettings.OutputPath) || string.IsNullOrWhiteSpace(configurationSettings.PathToExecutable))
        {
            Usage(options);
        }

        // Spaces written as "%20" or as a backslash followed by a space become spaces, so
        // "C:\My%20Tools\a.exe" becomes "C:\My Tools\a.exe".
        configurationSettings.OutputPath = configurationSettings.OutputPath.Replace("%20", " ").Replace("\\ ", " ");
        configurationSettings.PathToExecutable = configurationSettings.PathToExecutable.Replace("%20", " ").Replace("\\ ", " ");
        // When no icon was given, the icon path falls back to the executable path, whose spaces
        // have already been decoded.
        configurationSettings.PathForIcon = !string.IsNullOrWhiteSpace(configurationSettings.PathForIcon) ? configurationSettings.PathForIcon.Replace("%20", " ").Replace("\\ ", " ") : configurationSettings.PathToExecutable;

        // The command is optional, so it is decoded only when one was supplied.
        if (!string.IsNullOrWhiteSpace(configurationSettings.ExecutableCommand))
        {
            configurationSettings.ExecutableCommand = configurationSettings.ExecutableCommand.Replace("%20", " ").Replace("\\ ", " ");
        }
    }

    /// <summary>
    /// The description goes to standard output but the option list goes to standard error. The
    /// process exits with -1 even for --help.
    /// </summary>
    private static void Usage(OptionSet optionSet)
    {
        Console.WriteLine("A command line tool to generate executable shims with custom icons and application commands or arguments.");
        Console.WriteLine();
        Console.WriteLine("Usage: shimgen --output=VALUE --path=VALUE [OPTIONS]");
        Console.WriteLine("Options:");

        optionSet.WriteOptionDescriptions(Console.Error);

        CopyKernel32DependenciesToShims();

        Environment.Exit(-1);
    }

}
