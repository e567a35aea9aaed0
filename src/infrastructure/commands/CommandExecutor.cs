using System.Diagnostics;

namespace shimgenerator.infrastructure.commands
{
    public static class CommandExecutor
    {
        /// <summary>
        /// The process shares this console, so its messages reach it. Without waiting, the exit code is 0.
        /// </summary>
        public static int execute(string fileName, string arguments, bool waitForExit)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                if (!waitForExit)
                {
                    return 0;
                }

                process.WaitForExit();

                return process.ExitCode;
            }
        }
    }
}
