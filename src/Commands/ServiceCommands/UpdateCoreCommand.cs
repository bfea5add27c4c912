namespace BelvoVik.Tac.ClientServices.Core.Commands.ServiceCommands
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using Ionic.Zip;
    using Newtonsoft.Json;
    using BelvoVik.Tac.ClientServices.Common.Core.Native;
    using BelvoVik.Tac.ClientServices.Core.Commands.Processing;
    using BelvoVik.Tac.ClientServices.Core.Utils;

    /// <summary>
    /// Parameters for the core update command.
    /// </summary>
    public class UpdateCoreParameters : ICommandParameters
    {
        /// <summary>
        /// Gets or sets the remote url used to download the core.
        /// </summary>
        public string SourceUrl { get; set; }

        /// <summary>
        /// Validates the SourceUrl, it must start with 'http' or 'https'.
        /// </summary>
        public bool AreValid()
        {
            return !string.IsNullOrEmpty(this.SourceUrl)
                && this.SourceUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && this.SourceUrl.IndexOf("TAC-CS-", StringComparison.OrdinalIgnoreCase) > -1
                && this.SourceUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates the SourceUrl, it must start with 'http' or 'https'.
        /// </summary>
        /// <param name="siteAddress">The address of the portal.</param>
        public bool AreValid(string siteAddress)
        {
            return this.AreValid() && this.SourceUrl.StartsWith(siteAddress, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Default result for UpdateCore.
    /// </summary>
    public class UpdateCoreResult : MessageCommandResult
    {
    }

    /// <summary>
    /// Parameters for UpdateHostCore, which is just updating from a
    /// remote source.
    /// </summary>
    public class UpdateHostCoreParameters : ICommandParameters
    {
        /// <summary>
        /// URL to pull core update binaries from.
        /// </summary>
        public string SourceUrl { get; set; }

        /// <summary>
        /// Checks whether the supplied parameters are valid.
        /// </summary>
        /// <returns>Whether the parameters are valid.</returns>
        public bool AreValid()
        {
            return !string.IsNullOrEmpty(this.SourceUrl) &&
                   this.SourceUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                   this.SourceUrl.IndexOf("TAC-CS-", StringComparison.OrdinalIgnoreCase) > -1 &&
                   this.SourceUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks whether the supplied parameters are valid for the given site.
        /// </summary>
        /// <param name="siteAddress">The address to check against.</param>
        /// <returns>whether the parameters are valid.</returns>
        public bool AreValid(string siteAddress)
        {
            return this.AreValid() && this.SourceUrl.StartsWith(siteAddress, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Update core command updates the core by command name.
    /// </summary>
    [CommandName("UpdateCore", RequireResponseEncryption = false, RequireParametersEncryption = false)]
    public class UpdateCoreCommand : CommandBase<UpdateCoreParameters, UpdateCoreResult>
    {
        /// <summary>
        /// Global application lock used to handle core update operations.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Copies the source file over to the main core directory.
        /// </summary>
        /// <param name="context">The command context.</param>
        public override void Run(CommandContext context)
        {
            this.Result = new UpdateCoreResult();
            this.Result.ErrorCode = -1;

            if (this.Parameters == null || !this.Parameters.AreValid())
            {
                this.Monitor.Warning("Core update failed. ");
                this.Monitor.Error("Invalid or no parameters were received:\n{0}", JsonConvert.SerializeObject(this.Parameters));

                this.Result.Status = "Error";
                this.Result.Message = "Invalid parameters.";
                this.State = CommandState.Failed;
                return;
            }

            this.ProcessCoreUpdate(this.Parameters.SourceUrl);
            this.Result.Status = "OK";
            this.Result.Message = "Command executed successfully.";
            this.Result.ErrorCode = 0;
            this.State = CommandState.Completed;
        }

        /// <summary>
        /// Downloads, verifies and installs the core from the given source.
        /// </summary>
        /// <param name="sourceUrl">The URL to download the core archive from.</param>
        private void ProcessCoreUpdate(string sourceUrl)
        {
            this.Monitor.Warning("Will update core. Source URL: \"" + sourceUrl + "\".");

            var contents = ContentDownloader.DownloadContent(sourceUrl, null, 300000);
            string temporaryPath = null;

            try
            {
                // Attempt to process the download as a zip archive.
                temporaryPath = Path.GetTempFileName();
                string executablePath;
                // instead to build path, receiving entry has self name
                string assemblyEntryName = string.Empty;

                // Extract core .zip to a temporary file.
                using (var tempFile = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    using (var ms = new MemoryStream(contents))
                    {
                        foreach (var entry in ZipFile.Read(ms).Entries)
                        {
                            assemblyEntryName = entry.FileName;
                            entry.Extract(tempFile);
                        }
                    }
                }

                // File is being copied. Lock is to prevent multiple processes/or threads updating the core at the same time.
                using (var tempFileHandle = new FileStream(temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    tempFileHandle.Lock(0, tempFileHandle.Length);

                    try
                    {
                        X509Certificate sourceFileCertificate = null;

                        try
                        {
                            sourceFileCertificate = X509Certificate.CreateFromSignedFile(temporaryPath);
                        }
                        catch(Exception exception)
                        {
                            // Some type library or SN probing
                            throw new InvalidOperationException("Unable to load certificate from file.", exception);
                        }

                        // Verify the certificate against the Windows operating system trusted certificate store.
                        if (!AuthentiCodeHelper.IsTrusted(temporaryPath, tempFileHandle.SafeFileHandle.DangerousGetHandle()))
                        {
                            throw new InvalidOperationException("Unable to verify certificate in file. Error code: " + AuthentiCodeHelper.LastErrorCode() +
                                ". Return code: " + AuthentiCodeHelper.LastReturnCode() +
                                ".");
                        }

                        X509Certificate serviceHostCertificate;

                        try
                        {
                            // Get the executing executable and its module as a file and load its certificate.
                            using (Process currentProcess = System.Diagnostics.Process.GetCurrentProcess())
                            {
                                executablePath = currentProcess.MainModule.FileName;
                                serviceHostCertificate = X509Certificate.CreateFromSignedFile(executablePath);
                            }
                        }
                        catch (Exception exception)
                        {
                            // Some type library or SN probing
                            throw new InvalidOperationException("Unable to load certificate from EXE file.", exception);
                        }

                        // Verify whether the cert of the current exe matches the cert that was signed into the zip archive
                        // contents.
                        if (!AuthentiCodeHelper.IsChildCertificateExpected(serviceHostCertificate, sourceFileCertificate))
                        {
                            throw new InvalidOperationException("Main EXE file's certificate doesn't match DLL's certificate.");
                        }
                    }
                    finally
                    {
                        tempFileHandle.Unlock(0, tempFileHandle.Length);
                    }
                }

                lock (SyncRoot)
                {
                    // Read the version number from the temporary assembly.
                    string versionString = "v" + AssemblyName.GetAssemblyName(temporaryPath).Version.ToString().Replace('.', '-');

                    // Build the destination directory name and see whether it already exists.
                    string baseCorePath = Path.Combine(new FileInfo(executablePath).DirectoryName, "Cores");
                    string destinationDirectory = Path.Combine(baseCorePath, versionString);
                    string readyFlag = Path.Combine(destinationDirectory, "ready.dat");

                    if (File.Exists(readyFlag) && File.ReadAllText(readyFlag) == "1")
                    {
                        throw new InvalidOperationException("Core (" + versionString + ") already exists.");
                    }

                    // The core file must be placed inside the version directory.
                    string destinationRoot = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string destinationFile = Path.GetFullPath(Path.Combine(destinationDirectory, assemblyEntryName));

                    if (!destinationFile.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Core archive entry name is not valid.");
                    }

                    if (!Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    File.Copy(temporaryPath, destinationFile, true);
                    File.WriteAllText(readyFlag, "1");
                }

                this.Monitor.Info("Core update complete.");
            }
            finally
            {
                try
                {
                    // Remove the temporary file from the %temp% directory.
                    if (!string.IsNullOrEmpty(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // Suppress and release the file after service downtime.
                }
            }
        }
    }
}
