using System;
using System.Diagnostics;
using System.IO;
using Utilities;

namespace RalvaRex.Common
{
    /// <summary>
    /// Runs a console tool with no visible window and captures what it writes to standard output
    /// and standard error.
    /// </summary>
    public class HiddenCommand
    {
        /// <summary>
        /// Returns the exit code, or -1 when the file name or arguments are null or empty, the
        /// working directory is missing, the start fails, or the process has not exited within 2
        /// seconds. On an exception, standardOutput holds its message.
        /// </summary>
        public int Run(string fileName, string arguments, out string standardOutput, out string standardError, string workingDirectory)
        {
            standardOutput = string.Empty;
            standardError = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(arguments) && !string.IsNullOrEmpty(fileName))
                {
                    DirectoryPathAbsolute workDir = new DirectoryPathAbsolute(workingDirectory);

                    if (workDir.Exists)
                    {
                        // initial configuration of the process
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = fileName;
                        psi.Arguments = arguments;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        psi.CreateNoWindow = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.UseShellExecute = false; // this is required to getting the standard output
                        psi.WorkingDirectory = workingDirectory;

                        // launch a new process to excecute the command
                        using (Process process = Process.Start(psi))
                        {
                            if (process != null)
                            {
                                // Both streams are read to the end before the wait, so the 2
                                // second limit counts only after the output has closed. Standard
                                // error is read alongside, so a full error pipe cannot stall the tool.
                                StreamReader error = process.StandardError;
                                var errorsRead = error.ReadToEndAsync();

                                StreamReader stream = process.StandardOutput;
                                string output = stream.ReadToEnd();
                                string errors = errorsRead.Result;

                                process.WaitForExit(2000); // wait for the process exits

                                // If the process is still running, its output is dropped and -1 is
                                // returned.
                                if (process.HasExited)
                                {
                                    standardOutput = output;
                                    standardError = errors;
                                    return process.ExitCode;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                standardOutput = ex.Message;
            }

            return -1;
        }
    }
}
