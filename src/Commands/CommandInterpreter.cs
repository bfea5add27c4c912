namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using BelvoVik.Tac.ClientServices.Common.Core.Utils;
    using BelvoVik.Tac.ClientServices.Core.Commands.Resources.LogMessage;
    using BelvoVik.Tac.ClientServices.Core.Utils;
    using BelvoVik.Tac.ClientServices.Core.Validation;
    using BelvoVik.Tac.ClientServices.Shared.Core.HigherFrameworkDeclarations;

    /// <summary>
    /// Provides static functionality for the command execution component.
    /// </summary>
    internal class CommandInterpreter
    {
        /// <summary>
        /// The time of the last command parameters decryption error.
        /// </summary>
        private static DateTime _lastDecryptionError = DateTime.MinValue;

        /// <summary>
        /// Initializes static members of the CommandInterpreter class.
        /// </summary>
        static CommandInterpreter()
        {
            Monitor = new CommandMonitor("EngineEventSource");
            InitializeCommands();
            RunningCommands = new List<ICommand<ICommandParameters, ICommandResult>>(5);
        }

        /// <summary>
        /// Gets a value indicating whether shutdown procedures are in progress.
        /// </summary>
        public static bool ShutdownIsInProgress { get; private set; }

        /// <summary>
        /// Gets the map of available commands that is populated at application start.
        /// </summary>
        public static Dictionary<string, Type> Commands { get; private set; }

        /// <summary>
        /// Gets the map of commands to their attributes.
        /// </summary>
        public static Dictionary<string, CommandNameAttribute> CommandAttributes { get; private set; }

        /// <summary>
        /// Gets the local logging facility.
        /// </summary>
        public static IMonitor Monitor { get; private set; }

        /// <summary>
        /// Gets the list of running commands.
        /// </summary>
        public static IList<ICommand<ICommandParameters, ICommandResult>> RunningCommands { get; private set; }

        /// <summary>
        /// Gets or sets the callback that is used to signal to the connection engine
        /// thet it must restart. Normally, this method would be called from the engine
        /// dynamically by passing the parameterless RequestKernelReboot method as the
        /// parameter. However, due to restrictions on dynamically calling internal methods
        /// in a core loaded from a remote location, this explicit solution is necessary
        /// to allow the core reboot command to work.
        /// </summary>
        public static event Action RebootKernelRequested;

        /// <summary>
        /// Populates the list of known commands, using the CommandAttribute reflection.
        /// </summary>
        private static void InitializeCommands()
        {
            // Obtain the list of all types in the assembly.
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();

            // Initialize the comparison strings for the commands to be case-insensitive.
            Commands = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            CommandAttributes = new Dictionary<string, CommandNameAttribute>(StringComparer.OrdinalIgnoreCase);

            // Go through all types and search the CommandName attribute.
            foreach (var type in types)
            {
                // Try to get the attribute in the type.
                object[] attributesPresentInType = type.GetCustomAttributes(typeof(CommandNameAttribute), false);

                // If the type has the CommandName attribute defined...
                if (attributesPresentInType.Length > 0)
                {
                    // Get the attribute object.
                    var commandNameAttribute = attributesPresentInType[0] as CommandNameAttribute;

                    // Add the command name and its corresponding type to the Commands table.
                    Commands.Add(commandNameAttribute.CommandName, type);
                    CommandAttributes.Add(commandNameAttribute.CommandName, commandNameAttribute);
                }
            }
        }

        /// <summary>
        /// Dumps the names of all running commands, separated by <see cref="Environment.NewLine"/>.
        /// </summary>
        /// <returns>A string containing the names of all running commands.</returns>
        private static string DumpRunningCommands()
        {
            var stringBuilder = new StringBuilder(10);
            int number = 0;

            lock (RunningCommands)
            {
                foreach (var runningCommand in RunningCommands)
                {
                    number++;
                    string commandInformation = string.Format("{2:000}, Name: {0}, State: {1}", runningCommand.GetType().Name, runningCommand.State, number);
                    stringBuilder.AppendLine(commandInformation);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Performs shutdown operations. Mostly providing logging of the shutdown operation.
        /// However, there is also a loop during which this class will wait for all running
        /// commands to stop running. This is a few second wait, and is designed to mitigate
        /// problems with the Windows Service shutting down before a dynamic core is done shutting
        /// down. This situation is to be observed under remote agent termination using the
        /// remote agent termination command.
        /// </summary>
        public static void ShutDown()
        {
            Monitor.Warning("Shutting down the CommandInterpreter...");

            int attempt = 0;
            ShutdownIsInProgress = true;

            // Check if there are any running commands. If there are, loop for a couple of seconds
            // to allow them to complete. Break out if commands stop running before that.
            if (RunningCommands.Count > 0)
            {
                Monitor.Info("Awaiting running commands to complete...");

                while (RunningCommands.Count > 0)
                {
                    // Break out after 100 iterations, prepare a log entry with the running commands list.
                    if (attempt == 100)
                    {
                        Monitor.Info("Unable to shutdown CommandInterpreter gracefully. Timeout expired. Running commands list:\n{0}", DumpRunningCommands());
                        break;
                    }
                    else
                    {
                        attempt++;
                        Thread.Sleep(200);
                    }
                }
            }

            // Log the CommandInterpreter shutdown.
            Monitor.Debug("CommandInterpreter shutdown.");
        }

        /// <summary>
        /// Given the name of the command, finds its type using reflection and
        /// creates an instance of the object.
        /// </summary>
        /// <param name="commandName">The command name to use for resolution.</param>
        /// <returns>An instance of the command corresponding to the given <paramref name="commandName"/>
        /// when such a command could be found. Null otherwise.</returns>
        public static ICommand<ICommandParameters, ICommandResult> SelectCommand(string commandName)
        {
            return SelectCommand<ICommandParameters, ICommandResult>(commandName);
        }

        /// <summary>
        /// Given the name of the command, finds its type using reflection and
        /// creates an instance of the object.
        /// </summary>
        /// <typeparam name="TParams">The type of command parameters.</typeparam>
        /// <typeparam name="TResult">The type of command results.</typeparam>
        /// <param name="commandName">The command name to use for resolution.</param>
        /// <returns>An instance of the command corresponding to the given <paramref name="commandName"/>
        /// when such a command could be found. Null otherwise.</returns>
        public static ICommand<TParams, TResult> SelectCommand<TParams, TResult>(string commandName)
            where TParams : ICommandParameters
            where TResult : ICommandResult
        {
            ICommand<TParams, TResult> result = null;

            if (ShutdownIsInProgress)
            {
                return null;
            }

            // Try to resolve the command type using the Commands map.
            Type commandType;
            if (Commands.TryGetValue(commandName, out commandType))
            {
                // We created the instance of commandType, which must be one of
                // the types in the executing assembly, and since we created the commandType
                // to be of its generic form due to the type we were returning in the
                // signature of the method, the cast here will not fail as long as there
                // is no bug in the mapping dictionary. The iteration of all concrete commands
                // in the assembly, in the InitializeCommands method enforces this.
                result = commandType.GetConstructor(Type.EmptyTypes).Invoke(null) as ICommand<TParams, TResult>;
            }

            return result;
        }

        /// <summary>
        /// Given the name of the command, determines whether the response must be encrypted
        /// using the CommandEncryptionHelper class.
        /// </summary>
        /// <param name="commandName">The command name to use for resolution.</param>
        /// <returns>true if the command requires its responses to be encrypted. false otherwise.</returns>
        public static bool ShouldEncryptCommandResponse(string commandName)
        {
            CommandNameAttribute commandAttribute;

            if (!CommandAttributes.TryGetValue(commandName, out commandAttribute))
            {
                // Unknown commands must have their responses encrypted as well. This is done to stil
                // prevent possible probing attempts to the endpoint.
                return true;
            }
            else
            {
                return commandAttribute.RequireResponseEncryption;
            }
        }

        /// <summary>
        /// Given the name of the command, determines whether the parameters for
        /// the command must be encrypted.
        /// </summary>
        /// <param name="commandName">The command name to use for resolution.</param>
        /// <returns>true if the parameters for the given <paramref name="commandName"/>
        /// must be encrypted. false otherwise.</returns>
        public static bool RequireEncryptedCommandParameters(string commandName)
        {
            CommandNameAttribute commandAttribute;

            if (!CommandAttributes.TryGetValue(commandName, out commandAttribute))
            {
                // It is preferred that unknown commands DON'T bother processing the
                // parameters. However, this still needs to allow for command responses
                // to be encrypted, and in general, allow command handling code to respond
                // with meaningful info (" Unknown command ..").
                return false;
            }
            else
            {
                return commandAttribute.RequireParametersEncryption;
            }
        }

        /// <summary>
        /// Builds a command instance by inspecting the parameters received from the command context.
        /// </summary>
        /// <param name="context">The command context to process.</param>
        /// <returns>A command instance when it can be built successfully, null otherwise.</returns>
        public static ICommand<ICommandParameters, ICommandResult> BuildCommand(CommandContext context)
        {
            // Attempt to build the command first.
            var command = SelectCommand(context.CommandName);
            bool parametersAreEncrypted = false;

            if (command == null)
            {
                Monitor.Warning("Unrecognized command was encountered: {0}", context.CommandName);
                return null;
            }
            else
            {
                if (command.Monitor != null)
                {
                    command.Monitor.RequestId = context.RequestId;
                }
            }

            // Attempt to load the parameters by dynamically building a command instance using the
            // attributes and reflection.
            if (string.IsNullOrEmpty(context.ParametersJson))
            {
                // Log that the command instantiated correctly.
                Monitor.Debug("No parameters received.");
            }
            else
            {
                // Log that the command received parameters.
                Monitor.Debug("Loading parameters...");

                try
                {
                    // Extract input
                    string paramJson = context.ParametersJson;

                    // If we have an encrypted structure ...
                    if (!string.IsNullOrEmpty(paramJson) &&
                        !string.IsNullOrEmpty(context.SiteHost) &&
                        paramJson.IndexOf("{\"EncryptedData", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        paramJson = DecryptCommandParameters(context);

                        if (!string.IsNullOrEmpty(paramJson))
                        {
                            parametersAreEncrypted = true;
                        }
                    }

                    // Enforce encryption when it's required
                    if (RequireEncryptedCommandParameters(context.CommandName) && !parametersAreEncrypted)
                    {
                        // Log that the checks are failing
                        Monitor.Debug("Command requires parameters encryption, but it was not detected.");
                        return null;
                    }

                    // Set the values to the instance of the parameters class defined in
                    // the particular command object (CommandBase derived type).
                    command.ReadParameters(paramJson);

                    // Obtain an instance of the parameters.
                    var parameters = command.Parameters;

                    if (parameters != null)
                    {
                        // Abort if parameters are not valid even for any command.
                        if (!parameters.AreValid())
                        {
                            Monitor.Info("Command parameters are not valid. Type: " + parameters.GetType().FullName + ".");
                            return null;
                        }

                        // Abort if the parameters are not valid for the User-Agent value received with the command.
                        if (!parameters.AreValid(context.SiteHost))
                        {
                            Monitor.Info("Command parameters are not valid for host: \"" + context.SiteHost + "\". Type: " + parameters.GetType().FullName + ".");
                            return null;
                        }
                    }
                }
                catch (JsonReaderException deserializationException)
                {
                    // Log that the command deserialization failed.
                    Monitor.Debug("Unable to parse parameters.");
                    Monitor.Debug("Failed to read JSON parameters with the following exception:\n{0}", deserializationException.ToString());

                    return null;
                }
                catch (JsonSerializationException jsonException)
                {
                    // Log that the command deserialization failed.
                    Monitor.Debug("Unable to deserialize parameters.");
                    Monitor.Debug("Failed to deserialize the JSON structure with the following exception:\n{0}", jsonException.ToString());

                    return null;
                }
                catch (Exception exception)
                {
                    // Log the parameters processing failure.
                    Monitor.Debug("Unable to process parameters.\n" + (exception == null ? null : exception.ToString()));
                    return null;
                }

            }

            // Enforce encryption when it's required
            if (RequireEncryptedCommandParameters(context.CommandName) && !parametersAreEncrypted)
            {
                // Log that the checks are failing
                Monitor.Debug("Command requires parameters encryption, but it was not detected.");
                return null;
            }

            // Return the command instance with its parameters, or without parameters when they were cleared.
            return command;
        }

        /// <summary>
        /// Attempts to decrypt the encrypted JSON parameters structure. Returns null on failure, and
        /// the decrypted string when successful. E.g. input:
        /// {"EncryptedData":"IYGVnYqgLk4NY4wfZuaAD5f4HD+8oWCVpP3ILImFzZo=", "DataHash":"D43172A24F575A4C61A29E3DB7854F172D2E0DF627218DA6D652958B1C3B500E"}
        /// null on some decryption failure
        /// decrypted json struct on success.
        /// </summary>
        /// <param name="context">
        /// The command context holding the encrypted JSON structure and the site host.
        /// </param>
        /// <returns>
        /// Null on some decryption failure
        /// decrypted json struct on success.
        /// </returns>
        private static string DecryptCommandParameters(CommandContext context)
        {
            var parameterObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(context.ParametersJson);

            if (parameterObject != null && parameterObject.ContainsKey("EncryptedData"))
            {
                try
                {
                    return CommandEncryptionHelper.Decrypt((string)parameterObject["EncryptedData"], SiteDataManager.GetSiteEntryByAddress(context.SiteHost));
                }
                catch (SecurityException securityException)
                {
                    if ((DateTime.UtcNow - _lastDecryptionError).TotalSeconds > 30.0)
                    {
                        Monitor.Error("Unable to decrypt command parameters. Time check. Error: " + securityException);
                    }

                    _lastDecryptionError = DateTime.UtcNow;
                }
                catch (Exception otherException)
                {
                    _lastDecryptionError = DateTime.UtcNow;
                    Monitor.Debug("Unable to decrypt command parameters. Error: " + otherException);
                }
            }

            return null;
        }

        /// <summary>
        /// Executes the given command under the given environment set by the
        /// command context.
        /// </summary>
        /// <param name="command">The command to use.</param>
        /// <param name="context">The context for command execution.</param>
        /// <returns>An http response object representing the state of the command execution.</returns>
        public static CommandResponse Execute(
            ICommand<ICommandParameters, ICommandResult> command,
            CommandContext context)
        {
            CommandResponse response = null;

            if (command == null)
            {
                Monitor.Error("Unable to execute non-initialized command. The Command parameter is null.");
                response = CommandResponse.NotFound();
            }
            else
            {
                // Attempt to get the command attribute from the instance of the command.
                CommandNameAttribute commandAttribute = (CommandNameAttribute)command.GetType().GetCustomAttributes(false).FirstOrDefault(
                    ca => ca.GetType().Equals(typeof(CommandNameAttribute)));

                string commandName = commandAttribute.CommandName;

                // Log the execution start.
                Monitor.Debug("Beginning [{0}] command execution.", commandName);

                // Add the command to the list of executing commands.
                lock (RunningCommands)
                {
                    RunningCommands.Add(command);
                }

                // Attempt to run the command.
                try
                {
                    // Run the command.
                    command.Run(context);

                    // Log that the command has been executed successfully.
                    Monitor.Debug("[{0}] command ran to completion.", commandName);
                }
                catch (Exception commandException)
                {
                    Monitor.Error("[{0}] command failed with the following exception:\n{1}", commandName, commandException.ToString());
                }

                // Prepare a response for the caller, using the results of the command execution.
                switch (command.State)
                {
                    case CommandState.Completed:
                        // Our command is assumed to have completed execution only if it has completed
                        // successfully (internally it sets its state to Completed only if the execution
                        // process makes it up to the end). Thus, it's enough to respond with 200 OK.
                        response = CommandResponse.Ok(command.Result == null ? string.Empty : command.Result.ToJsonString());
                        break;

                    case CommandState.CompletedWithErrors:
                        // Return the partial content code to indicate that the actual outcome of
                        // the execution is a partial execution.
                        response = new CommandResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.PartialContent
                        };

                        if (command.Result == null)
                        {
                            response.StatusDescription = "Partial content";
                        }
                        else
                        {
                            response.Body = command.Result.ToJsonString();
                        }

                        break;

                    case CommandState.Failed:
                        // Our command is assumed to have failed execution if it completed with a
                        // failure - thus our response will be 500 along with the result message.
                        response = new CommandResponse();
                        response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                        response.StatusDescription = command.Result.Message;
                        break;

                    case CommandState.Unknown:
                    default:
                        response = CommandResponse.InternalServerError();
                        break;
                }

                // Remove the command from the list of executing ones.
                lock (RunningCommands)
                {
                    RunningCommands.Remove(command);
                }
            }

            return response;
        }
    }
}
