/*
 * Reports the running service's identity and component versions. It reads the product name and
 * versions from this assembly, the file version of the current process's executable, and the
 * version of a host core DLL beside it. It also reads the contract assembly's version and the
 * versions listed by ClientServicesCore.GetAvailableCores. Incoming parameters are always
 * discarded, and the attribute marks the command as needing no encryption of its parameters or its
 * response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Checks the health of the disconnected client service.
    /// </summary>
    [CommandName("HealthCheck", RequireResponseEncryption = false, RequireParametersEncryption = false)]
    public class HealthCheckCommand : ICommand<ICommandParameters, HealthCheckResult>
    {
        #region ICommandBase implementation

        /// <summary>
        /// Gets the command state.
        /// </summary>
        public CommandState State
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the set of parameters for the command.
        /// </summary>
        public ICommandParameters Parameters
        {
            get;
            protected set;
        }

        /// <summary>
        /// A reference to the command result.
        /// </summary>
        public HealthCheckResult Result
        {
            get;
            protected set;
        }

        /// <summary>
        /// Creates a new <see cref="ICommandResult" /> instance.
        /// </summary>
        /// <returns>
        /// New <see cref="ICommandResult" />.
        /// </returns>
        public HealthCheckResult CreateResult()
        {
            return new HealthCheckResult();
        }

        /// <summary>
        /// Gets a reference to the runtime's monitor.
        /// </summary>
        public IMonitor Monitor
        {
            get;
            protected set;
        }

        /// <summary>
        /// Replaces the use of parameters with an empty value.
        /// </summary>
        /// <param name="jsonString">The JSON string.</param>
        public void ReadParameters(string jsonString)
        {
            // Any JSON is ignored, and Parameters is always null after this call.
            this.Parameters = null;
        }

        /// <summary>
        /// Runs the command, collecting the product name and the versions of the host,
        /// the host core, the contract and the available cores.
        /// </summary>
        public void Run(CommandContext context)
        {
            this.State = CommandState.Running;
            // The command fails with ErrorCode -1 when this assembly carries no AssemblyProduct
            // attribute, because the product name is taken from the first such attribute at the
            // end of Run.
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            string ourAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (customAttributes == null ||
                customAttributes.Length <= 0 ||
                String.IsNullOrEmpty(ourAssemblyVersion))
            {
                this.State = CommandState.Failed;
                this.Result = this.CreateResult();
                this.Result.ErrorCode = -1;
                this.Result.Message = "Command execution failed.";
                return;
            }

            string hostVersion;
            string hostCoreVersion = string.Empty;
            string contractVersion;
            // Read through GetType().Assembly, this is the version of the assembly that defines
            // this class. It becomes CoreVersion and is merged into the list of available cores.
            string productVersion = GetType().Assembly.GetName().Version.ToString();
            string availableCoresVersion = string.Empty;
            bool readyExists = false;

            // Process info (client services host)
            using (Process process = Process.GetCurrentProcess())
            {
                // MainModule is the executable of the current process, so this is the host
                // program's file version rather than this assembly's.
                hostVersion = process.MainModule.FileVersionInfo.FileVersion;

                // Check for the host core assembly
                string mainAssemblyDirectory = new FileInfo(process.MainModule.FileName).DirectoryName;
                string corePath = Path.Combine(mainAssemblyDirectory, "BelvoVik.Tac.ClientServices.HostCore.dll");
                if (File.Exists(corePath))
                {
                    // GetAssemblyName reads the version from the file's metadata without loading
                    // the DLL into the current domain.
                    hostCoreVersion = AssemblyName.GetAssemblyName(corePath).Version.ToString();
                }

                string readyPath = Path.Combine(mainAssemblyDirectory, "ready.dat");

                // Only the existence check is wrapped. On an exception the error is logged at
                // debug level and readyExists stays false.
                try
                {
                    if (File.Exists(readyPath))
                    {
                        readyExists = true;
                    }
                }
                catch (Exception ex)
                {
                    this.Monitor.Debug("HealthCheckCommand.Run(). Ready file check error. Error: " + ex);
                }

                // Client Services Contract
                contractVersion = typeof(IClientServicesCore).Assembly.GetName().Version.ToString();
            }

            // The host core version is reported only when both the DLL and ready.dat exist beside
            // the executable. Otherwise it is sent as an empty string.
            if (!readyExists)
            {
                hostCoreVersion = string.Empty;
            }

            foreach (string version in ClientServicesCore.GetAvailableCores())
            {
                availableCoresVersion = availableCoresVersion + version + ";";
            }

            if (!(";" + availableCoresVersion).Contains(";" + productVersion + ";"))
            {
                availableCoresVersion = availableCoresVersion + productVersion + ";";
            }

            availableCoresVersion = availableCoresVersion.TrimEnd(new[] { ';' });

            // Result is created only after all reads succeed. An exception earlier in Run leaves
            // Result at its previous value.
            this.Result = this.CreateResult();
            this.Result.ProductName = ((AssemblyProductAttribute)customAttributes[0]).Product;
            this.Result.HostVersion = hostVersion;
            this.Result.HostCoreVersion = hostCoreVersion;
            this.Result.ContractVersion = contractVersion;
            this.Result.CoreVersion = productVersion;
            this.Result.AvailableCoresVersion = availableCoresVersion;
            // Status is the fixed text Running on every successful run. The failure path above
            // never sets it.
            this.Result.Status = "Running";
            this.Result.Message = "Command executed successfully.";
            this.State = CommandState.Completed;
        }

        #endregion
    }
}
