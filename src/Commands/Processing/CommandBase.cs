/*
 * Abstract base that holds the plumbing shared by commands, so a derived class only has to supply
 * Run. The constructor gives each instance a monitor and the NotStarted state, ReadParameters
 * turns the incoming JSON into TParams, and CreateResult builds an empty TResult. State, Result
 * and Monitor have protected setters, so a subclass's Run can move the state forward and assign
 * the result it fills in.
 */
using Newtonsoft.Json;
using BelvoVik.Tac.ClientServices.Shared;
using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Replaces ICommandBase by grouping state, logging and other cross cutting concerns.
    /// </summary>
    /// <typeparam name="TParams">A <see cref="ICommandParameters"/> type of where to draw the parameters from.</typeparam>
    /// <typeparam name="TResult">A <see cref="ICommandResult"/> type of the command result.</typeparam>
    public abstract class CommandBase<TParams, TResult> : ICommand<TParams, TResult>
        where TParams : ICommandParameters
        where TResult: ICommandResult, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandBase{TParams, TResult}"/> class.
        /// </summary>
        public CommandBase()
        {
            // Each instance gets its own monitor under the same source name. State stays
            // NotStarted until a derived Run changes it.
            Monitor = new CommandMonitor("EngineEventSource");
            State = CommandState.NotStarted;
        }

        /// <summary>
        /// Gets the command state.
        /// </summary>
        public virtual CommandState State { get; protected set; }

        /// <summary>
        /// A reference to the command result.
        /// </summary>
        public virtual TResult Result { get; protected set; }

        /// <summary>
        /// Creates a new <see cref="ICommandResult"/> instance.
        /// </summary>
        /// <returns>New <see cref="ICommandResult"/>.</returns>
        public virtual TResult CreateResult()
        {
            // The new() constraint on TResult is what allows this parameterless construction.
            // Result itself stays null until a derived Run assigns it.
            return new TResult();
        }

        /// <summary>
        /// Gets a reference to the runtime's monitor.
        /// </summary>
        public virtual IMonitor Monitor { get; protected set; }

        /// <summary>
        /// Gets or sets the set of parameters for the command.
        /// </summary>
        public virtual TParams Parameters { get; set; }

        /// <summary>
        /// Reads the input JSON string and sets the command parameter.
        /// </summary>
        /// <param name="jsonString">The JSON string.</param>
        public virtual void ReadParameters(string jsonString)
        {
            // A null or empty string leaves Parameters at its current value, which is null on a
            // fresh instance, so Run has to handle missing parameters.
            if (!String.IsNullOrEmpty(jsonString))
            {
                // JsonConvert throws on malformed JSON, and nothing here catches it, so the
                // exception reaches the caller.
                this.Parameters = JsonConvert.DeserializeObject<TParams>(jsonString);
            }
        }

        /// <summary>
        /// Runs the command with the given runtime context.
        /// </summary>
        /// <param name="context">The runtime context.</param>
        public abstract void Run(CommandContext context);
    }
}
