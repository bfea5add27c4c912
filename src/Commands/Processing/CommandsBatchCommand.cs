/*
 * Runs a set of named child commands one after another, collecting each child's result under its
 * name. Each child is built by CommandInterpreter from a name and a JSON string, and gets a
 * context that carries this batch's request id. The class implements ICommand directly with the
 * same members CommandBase supplies. Run ends in Failed when the parameters are unusable. It ends
 * in CompletedWithErrors when a child could not be built or threw, and in Completed otherwise.
 */
using BelvoVik.Tac.ClientServices.Shared;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Provides the means to group several commands and execute them back to back in the given sequence
    /// as they were provided.
    /// </summary>
    [CommandName("CommandsBatch")]
    public class CommandsBatchCommand : ICommand<CommandsBatchParameters, CommandsBatchResult>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandsBatchCommand"/> class.
        /// </summary>
        public CommandsBatchCommand()
        {
            // State starts as NotStarted. Run moves it to Running and then to a final value.
            Monitor = new CommandMonitor("EngineEventSource");
            State = CommandState.NotStarted;
        }

        /// <summary>
        /// Gets the command state.
        /// </summary>
        public CommandState State { get; private set; }

        /// <summary>
        /// A reference to the command result.
        /// </summary>
        public CommandsBatchResult Result { get; private set; }

        /// <summary>
        /// Creates a new <see cref="ICommandResult"/> instance.
        /// </summary>
        /// <returns>New <see cref="ICommandResult"/>.</returns>
        public CommandsBatchResult CreateResult()
        {
            return new CommandsBatchResult();
        }

        /// <summary>
        /// Gets a reference to the runtime's monitor.
        /// </summary>
        public IMonitor Monitor { get; private set; }

        /// <summary>
        /// Gets or sets the set of parameters for the command.
        /// </summary>
        public CommandsBatchParameters Parameters { get; set; }

        /// <summary>
        /// Reads the input JSON string and sets the command parameter.
        /// </summary>
        /// <param name="jsonString">The JSON string.</param>
        public void ReadParameters(string jsonString)
        {
            // As in CommandBase, a null or empty string keeps the previous Parameters, and
            // malformed JSON throws.
            if (!String.IsNullOrEmpty(jsonString))
            {
                this.Parameters = JsonConvert.DeserializeObject<CommandsBatchParameters>(jsonString);
            }
        }

        /// <summary>
        /// Looks for the given commands in the <see cref="CommandsBatchParameters.CommandContexts"/> and
        /// executes them, populating the <see cref="CommandsBatchResult.ResultSet"/>.
        /// </summary>
        /// <param name="context">The command context.</param>
        public void Run(CommandContext context)
        {
            // A fresh result is created on every Run, so running again discards the earlier result
            // set and message.
            this.State = CommandState.Running;
            this.Result = this.CreateResult();

            // Checks Parameters.
            if (this.Parameters == null || !this.Parameters.AreValid())
            {
                // SerializeObject is called even when Parameters is null, in which case the log
                // shows the JSON text null.
                this.Monitor.Warning("Invalid or no parameters were received:\n{0}", JsonConvert.SerializeObject(this.Parameters));
                this.Result.Message = "Parameters are invalid.";
                this.State = CommandState.Failed;
                return;
            }

            // Loop to execute commands.
            int failures = 0;
            // Children run in the dictionary's enumeration order. Because keys are unique, a given
            // command name can appear at most once per batch.
            foreach (KeyValuePair<string, string> commandInfo in this.Parameters.CommandContexts)
            {
                string name = commandInfo.Key;
                string paramsJson = commandInfo.Value;
                // Every child context reuses this monitor's RequestId, so all children share the
                // batch's request id.
                CommandContext childContext = new CommandContext()
                {
                    CommandName = name,
                    ParametersJson = paramsJson,
                    RequestId = this.Monitor.RequestId
                };

                // Builds instance.
                this.Monitor.Debug("Building child command: {0}", name);
                // A child that cannot be built always counts as a failure, whatever IgnoreFailures
                // says. Its message is appended to the batch message, one line each.
                ICommand<ICommandParameters, ICommandResult> command = CommandInterpreter.BuildCommand(childContext);
                if (command == null)
                {
                    this.Result.Message += String.Format("Unable to build child command: {0}\n", name);
                    failures++;
                    continue;
                }

                // Runs instance.
                try
                {
                    // Only an exception counts as a failure here. A child that returns normally is
                    // treated as a success whatever State it ends in.
                    command.Run(childContext);
                }
                catch (Exception ex)
                {
                    this.Monitor.Error("Failed to execute the {0} child command with the following exception:\n{1}", name, ex.ToString());
                    // The child's own message is used when it produced a result. For a child named
                    // Foo with a null Result, the text is "Foo command failed.".
                    string message = command.Result == null ? String.Format("{0} command failed.", name) : command.Result.Message;
                    this.Result.Message += String.Format("{0}\n", message);
                    // Without IgnoreFailures, the first child that throws stops the batch. State
                    // is set to CompletedWithErrors directly and the later children never run, so
                    // the check after the loop leaves that state alone.
                    if (!this.Parameters.IgnoreFailures)
                    {
                        this.Result.Message += String.Format("Batch failed on {0} child command execution.", name);
                        this.State = CommandState.CompletedWithErrors;
                        break;
                    }
                    else
                    {
                        // With IgnoreFailures the loop goes on, and the count decides the final
                        // state after the loop.
                        failures++;
                    }
                }

                // Push the child command result to the root result set.
                if (command.Result != null)
                {
                    // A child's result is stored even when the child threw, as long as it had
                    // created one.
                    this.Result.ResultSet[name] = command.Result;
                }
            }

            // Sets the final state when the batch was not aborted.
            if (this.State == CommandState.Running)
            {
                // Example: three children where one could not be built gives failures = 1 and ends
                // in CompletedWithErrors. Three clean runs give 0 and end in Completed.
                this.State = failures == 0 ? CommandState.Completed : CommandState.CompletedWithErrors;
            }
        }
    }
}
