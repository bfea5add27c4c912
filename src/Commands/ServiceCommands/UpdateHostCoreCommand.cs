/*
 * Replaces a file next to the running executable with a signed, newer build downloaded as a zip
 * archive. Run checks the parameters and calls ProcessHostCoreUpdate, which reports any failure by
 * throwing, so Run marks success only when it returns. The archive is unpacked into a temp file,
 * whose Authenticode signature and certificate match with the current executable are checked while
 * the file is locked. Then, under a lock shared by all instances, the target path, its existence
 * and the assembly version are checked before the copy, a restart flag is set and ready.dat is
 * removed.
 */
using System;
using System.Reflection;
using BelvoVik.Tac.ClientServices.Core.Commands;
using BelvoVik.Tac.ClientServices.Common.Core.Native;
using BelvoVik.Tac.ClientServices.Core.Commands.Processing;
using BelvoVik.Tac.ClientServices.Core.Utils;
using System.IO;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Newtonsoft.Json;
namespace BelvoVik.Tac.ClientServices.Core.Commands.ServiceCommands
{
[CommandName("UpdateHostCore", RequireResponseEncryption = false, RequireParametersEncryption = false)]
public class UpdateHostCoreCommand : CommandBase<UpdateHostCoreParameters, UpdateHostCoreResult>
{
    /// <summary>
    /// Static, so the checks and the copy are serialized across every instance of this command in
    /// the process, not just per object.
    /// </summary>
    private static readonly object SyncRoot = new object();

    #region Constructors

    public UpdateHostCoreCommand()
    {
    }
    #endregion

    #region Methods

    public override void Run(CommandContext context)
    {
        // ErrorCode starts at -1 and only the success branch sets 0, so an exception escaping
        // ProcessHostCoreUpdate leaves -1 in Result.
        Result = new UpdateHostCoreResult();
        Result.ErrorCode = -1;
        if (Parameters == null || !Parameters.AreValid())
        {
            Monitor.Warning("Host Core update failed. ");
            // Parameters may be null here; Json.NET then writes "null".
            Monitor.Error("Invalid or no parameters were received:\n{0}", JsonConvert.SerializeObject(Parameters));
            Result.Status = "Error";
            Result.Message = "Invalid parameters.";
            State = CommandState.Failed;
            return;
        }
        else
        {
            // There is no catch, so if this throws, the success lines below are skipped and the
            // exception leaves Run.
            ProcessHostCoreUpdate(Parameters.SourceUrl);
            Result.Status = "OK";
            Result.Message = "Command executed successfully.";
            Result.ErrorCode = 0;
            State = CommandState.Completed;
        }

    }


    private void ProcessHostCoreUpdate(string url)
    {
        Monitor.Warning("Will update host core. Source URL: \"" + url + "\".");
        var bytes = ContentDownloader.DownloadContent(url, null, 300000);
        string sourceTempPath = null;
        try
        {
            // GetTempFileName already creates the file, so the path is assigned inside the try to
            // let the finally block delete it even if extraction fails.
            sourceTempPath = Path.GetTempFileName();
            string exePath = "", exeFileName = "";
            using (var fs = new FileStream(sourceTempPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var ms = new MemoryStream(bytes))
            {
                using (ZipFile zip = ZipFile.Read(ms))
                {
                    // Every entry is written into the same stream one after another, and
                    // exeFileName keeps the last entry's name, so only a single-entry archive
                    // yields a temp file holding exactly one file.
                    foreach (var entry in zip.Entries)
                    {
                        exeFileName = entry.FileName;
                        entry.Extract(fs);
                    }

                }
            }

            using (var fs = new FileStream(sourceTempPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Lock source file to prevent changes.
                fs.Lock(0, fs.Length);
                // The finally block unlocks the region even when a verification step throws.
                try
                {
                    X509Certificate sourceCertificate, hostCertificate;

                    // Try to load source file's certificate.
                    try { sourceCertificate = X509Certificate.CreateFromSignedFile(sourceTempPath); }
                    catch (Exception ex) { throw new InvalidOperationException("Unable to load certificate from file.", ex); }

                    // Try to verify source certificate using OS.
                    if (!AuthentiCodeHelper.IsTrusted(sourceTempPath, fs.SafeFileHandle.DangerousGetHandle()))
                        throw new InvalidOperationException("Unable to verify certificate in file. Error code: " + AuthentiCodeHelper.LastErrorCode() + ". Return code: " + AuthentiCodeHelper.LastReturnCode()+".");//Failed to verify certificate
                    

                    // Try to load current's certificate.
                    try
                    {
                        using (var process = Process.GetCurrentProcess())
                        {
                            // exePath also supplies the directory used below for the target file
                            // and for ready.dat.
                            exePath = process.MainModule.FileName;
                            hostCertificate = X509Certificate.CreateFromSignedFile(exePath);
                        }
                    }
                    catch (Exception ex) { throw new InvalidOperationException("Unable to load certificate from EXE file.", ex); }

                    // Try to verify source file against certificate of current binary.
                    if (!AuthentiCodeHelper.IsChildCertificateExpected(hostCertificate, sourceCertificate))
                        throw new InvalidOperationException("Main EXE file's certificate doesn't match DLL's certificate.");//EXE cert doesn't match DLL cert.
                }
                finally
                {
                    // Unlocking leaves fs open, and its FileShare.Read still keeps writers out
                    // until the copy ends.
                    fs.Unlock(0, fs.Length);
                }

                // The source stays open (no writer shares it) until it has been copied.
                lock (SyncRoot)
                {
                    // Get existing file path and check if it exists.
                    var baseDirectory = Path.GetFullPath(new FileInfo(exePath).DirectoryName);
                    // Example: with baseDirectory C:\App the prefix is C:\App\, so an entry named
                    // ..\x.dll resolves to C:\x.dll and is rejected, as is C:\AppX\a.dll; the
                    // trailing separator prevents such sibling-folder matches.
                    var existPath = Path.GetFullPath(Path.Combine(baseDirectory, exeFileName));
                    var baseDirectoryPrefix = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!existPath.StartsWith(baseDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Update file path is outside of the host directory. Path: \"" + existPath + "\".");
                    // Only existing files can be replaced; a name not already present in the
                    // directory is rejected.
                    if (!File.Exists(existPath))
                        throw new InvalidOperationException("Unable to locate existing file. Path: \"" + existPath + "\".");

                    // Ensure source is newer than existing file.
                    var existAssembly = AssemblyName.GetAssemblyName(existPath);
                    var sourceAssembly = AssemblyName.GetAssemblyName(sourceTempPath);
                    if (existAssembly.Version >= sourceAssembly.Version)
                        throw new InvalidOperationException("Unable to update versions. Current version: \"" + existAssembly.Version + "\". New version: \"" + sourceAssembly.Version + "\".");
               
                    // Copy new file.
                    File.Copy(sourceTempPath, existPath, true);

                    // Set restart flag.
                    Environment.SetEnvironmentVariable("TAC-RESTART-NEEDED", "1");

                    // Removing ready.dat is best effort, and any delete error is ignored.
                    var readyFilePath = Path.Combine(new FileInfo(exePath).DirectoryName, "ready.dat");
                    try { File.Delete(readyFilePath); }
                    catch { }
                }
            }

            // Reached only when every check and the copy have succeeded.
            Monitor.Info("Host core update complete. Host restart required.");
        }
        finally
        {
            // Cleanup source temp file.
            try { if (!string.IsNullOrEmpty(sourceTempPath)) File.Delete(sourceTempPath); }
            catch { }
        }
    }
    #endregion
}
}
