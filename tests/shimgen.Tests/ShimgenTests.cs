/*
 * Runs shimgen.exe end to end under mono, then runs the shims it makes and checks exit codes,
 * printed text, version resources and icons. The static constructor first rebuilds a temp folder
 * containing the compiled target, a GUI build, copies of the target and two icon files. Every
 * process goes through run, which sets the working folder and MONO_IOMAP and sets or clears
 * windir, which decides whether shimgen finds a compiler. All tests share that folder, and several
 * rows write the same output names.
 */
using System;
using System.Diagnostics;
using System.Drawing.IconLib;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Runs the built shimgen.exe and the shims it makes under Mono, in one shared folder.
/// </summary>
public class ShimgenTests
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "shimgen.Tests");
    /// <summary>
    /// Found by walking up from the test binaries' folder to the first folder with a stubs
    /// subfolder. It supplies the windir path and the default icon path.
    /// </summary>
    private static readonly string Root = find_root(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly string Png = Path.Combine(Folder, "a.png");
    private static readonly string Ico = Path.Combine(Folder, "a.ico");

    // Prints its arguments joined by '|' and exits with 7; its version details and icon are checked in the shims.
    private const string TargetSource = @"using System.Reflection;
[assembly: AssemblyTitle(""Target Title"")]
[assembly: AssemblyCompany(""Target Company"")]
[assembly: AssemblyProduct(""Target Product"")]
[assembly: AssemblyCopyright(""Target Copyright"")]
[assembly: AssemblyTrademark(""Target Trademark"")]
[assembly: AssemblyFileVersion(""1.2.3.4"")]
[assembly: AssemblyInformationalVersion(""1.2 beta"")]
class Target { static int Main(string[] args) { System.Console.WriteLine(string.Join(""|"", args)); return 7; } }";

    static ShimgenTests()
    {
        // Clears an earlier run, because File.Copy below throws when its destination already
        // exists.
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }

        // Also creates Folder itself. The space in "My Tools" is what the encoded-path test needs.
        Directory.CreateDirectory(Path.Combine(Folder, "My Tools"));
        File.WriteAllText(Path.Combine(Folder, "target.cs"), TargetSource);

        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        var header = new byte[] { 0, 0, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 32, 0 };

        File.WriteAllBytes(Png, png);
        // Wraps the PNG in a one-entry icon directory. The 14 header bytes, the 4-byte size and
        // the 4-byte offset add up to 22, so the offset 22 points just past them.
        File.WriteAllBytes(Ico, header.Concat(BitConverter.GetBytes(png.Length)).Concat(BitConverter.GetBytes(22)).Concat(png).ToArray());

        string output;
        // target.exe carries a.ico as its Win32 icon, which a shim without --icon is expected to
        // copy. window.exe is the same program built as a GUI executable.
        Assert.Equal(0, run("mcs", "-out:target.exe -win32icon:a.ico target.cs", out output));
        Assert.Equal(0, run("mcs", "-target:winexe -out:window.exe target.cs", out output));
        // Copies that differ only in case or folder let tests check an upper-case path and a path
        // with a space.
        File.Copy(Path.Combine(Folder, "target.exe"), Path.Combine(Folder, "TARGET.EXE"));
        File.Copy(Path.Combine(Folder, "target.exe"), Path.Combine(Folder, "My Tools", "target.exe"));
    }

    [Theory]
    [InlineData("--help")]
    [InlineData("-h")]
    [InlineData("-?")]
    [InlineData("--output=x.exe")]
    [InlineData("--path=target.exe --output")]
    public void UsageIsShownForHelpAndMissingValues(string arguments)
    {
        string output;

        // 255 is expected both when help is asked for and when a required value is missing or
        // empty.
        Assert.Equal(255, shimgen(arguments, out output));
        Assert.Contains("Usage: shimgen --output=VALUE --path=VALUE [OPTIONS]", output);
        Assert.Contains("--icon=VALUE", output);
    }

    [Fact]
    public void ShimPassesItsArgumentsAndReturnsTheExitCode()
    {
        string output;

        Assert.Equal(0, shimgen("--output=basic.exe --path=target.exe", out output));
        Assert.Contains("basic.exe successfully created.", output);
        Assert.Equal(7, run("mono", "basic.exe a \"b c\"", out output));
        Assert.Equal("a|b c", output.Trim());
    }

    [Fact]
    public void ShimRunsTheGivenCommandWhenAnotherIsMadeInTheSameSecond()
    {
        string output;
        // Runs alongside the next build so both shims can be made in the same second, and each
        // must still run its own command.
        var together = Task.Run(() => shimgen("--output=together.exe --path=target.exe \"--command={0} together\"", out string ignored));

        Assert.Equal(0, shimgen("--output=command.exe --path=target.exe \"--command={0} fixed args\"", out output));
        Assert.Equal(0, together.Result);
        // Only the arguments fixed by --command reach the target; the shim's own argument "other"
        // is not printed.
        Assert.Equal(7, run("mono", "command.exe other", out output));
        Assert.Equal("fixed|args", output.Trim());
        Assert.Equal(7, run("mono", "together.exe", out output));
        Assert.Equal("together", output.Trim());
    }

    [Theory]
    [InlineData("--gui --path=target.exe")]
    [InlineData("--path=window.exe")]
    public void GuiShimDoesNotWaitForTheTarget(string arguments)
    {
        string output;

        Assert.Equal(0, shimgen("--output=gui.exe " + arguments, out output));
        // An exit code of 0 instead of the target's 7 shows the shim did not wait. Both --gui and
        // a GUI-subsystem target must give this.
        Assert.Equal(0, run("mono", "gui.exe", out output));
    }

    [Theory]
    [InlineData("target.exe")]
    [InlineData("TARGET.EXE")]
    public void ShimCarriesTheTargetsVersionDetails(string target)
    {
        string output;

        Assert.Equal(0, shimgen("--output=version.exe --path=" + target, out output));

        // Reads the shim's version resource, which must carry the target's attributes rather than
        // the settings' defaults.
        var version = FileVersionInfo.GetVersionInfo(Path.Combine(Folder, "version.exe"));

        Assert.Equal("Target Title|Target Company|Target Product|Target Copyright|Target Trademark|1.2.3.4", string.Join("|", version.FileDescription, version.CompanyName, version.ProductName, version.LegalCopyright, version.LegalTrademarks, version.FileVersion));
        Assert.Equal("1.2 beta (shimgen v0.9.0)", version.ProductVersion);
    }

    [Theory]
    [InlineData("--icon=a.png", false)]
    [InlineData("--icon=a.ico", false)]
    [InlineData("", false)]
    [InlineData("--icon=target.cs", true)]
    public void ShimGetsTheIcon(string arguments, bool failed)
    {
        string output;

        Assert.Equal(0, shimgen("--output=icon.exe --path=target.exe " + arguments, out output));
        // target.cs is not an image, so conversion fails and prints the message, but shimgen still
        // exits with 0.
        Assert.Equal(failed, output.Contains("Failed to convert icon to ICO"));

        var icon = new MultiIcon();
        // Extracts the first icon group from the shim and saves it as an .ico, so the bytes can be
        // compared with a whole expected file.
        icon.Load(Path.Combine(Folder, "icon.exe"));
        icon.Save(Path.Combine(Folder, "icon.ico"), MultiIconFormat.ICO);

        // With no --icon, the shim takes the target's icon, which is a.ico. A failed conversion
        // falls back to shim.ico from the templates.
        var expected = failed ? Path.Combine(Root, "src", "templates", "shim.ico") : Ico;

        Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(Path.Combine(Folder, "icon.ico")));
    }

    [Theory]
    [InlineData(false, "--output=none.exe", "fatal: Could not find compiler in paths:", 255)]
    [InlineData(true, "--output=missing/none.exe", "fatal: Compilation of", 1)]
    public void FailuresEndWithAFatalMessage(bool withCompiler, string arguments, string message, int exitCode)
    {
        string output;

        // Without windir no compiler is found and shimgen exits with 255. With a compiler, writing
        // into a folder that doesn't exist fails the compilation and gives 1.
        Assert.Equal(exitCode, shimgen("--path=target.exe " + arguments, out output, withCompiler));
        Assert.Contains(message, output);
    }

    [Fact]
    public void DebugPrintsBothIconPathsAndMakesTheShim()
    {
        string output;

        Assert.Equal(0, shimgen("--output=debug.exe --path=target.exe --debug", out output));
        // Only checks that an absolute path ending in Icon.ico is printed.
        Assert.Matches(@"debug: Writing Icon \[target.exe\] to /\S+/Icon.ico", output);
        Assert.Contains("debug.exe successfully created.", output);
    }

    [Fact]
    public void EncodedSpaceInThePathBecomesASpace()
    {
        string output;

        // %20 must be decoded to a space so the shim reaches My Tools/target.exe.
        Assert.Equal(0, shimgen("--output=spaced.exe --path=My%20Tools/target.exe", out output));
        Assert.Equal(7, run("mono", "spaced.exe a", out output));
        Assert.Equal("a", output.Trim());
    }

    private static int shimgen(string arguments, out string output, bool withCompiler = true)
    {
        // shimgen.exe is expected next to the test assembly.
        return run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shimgen.exe") + " " + arguments, out output, withCompiler);
    }

    private static int run(string program, string arguments, out string output, bool withCompiler = true)
    {
        var startInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };

        // Asks mono to map path case and separators, which the TARGET.EXE row relies on.
        startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Drops any inherited windir, so whether a compiler is found depends only on withCompiler.
        startInfo.EnvironmentVariables.Remove("windir");

        if (withCompiler)
        {
            startInfo.EnvironmentVariables["windir"] = Path.Combine(Root, "stubs", "windir");
        }

        using (var process = Process.Start(startInfo))
        {
            // stderr is read asynchronously while stdout is read to its end, so neither pipe fills
            // up and stalls the child. The captured text is stdout followed by stderr, not
            // interleaved.
            var error = process.StandardError.ReadToEndAsync();

            output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();

            return process.ExitCode;
        }
    }

    private static string find_root(string folder)
    {
        // TrimEnd('/') keeps a trailing slash from yielding the same folder again. If no ancestor
        // has stubs, GetDirectoryName eventually returns null and Path.Combine throws.
        return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : find_root(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
