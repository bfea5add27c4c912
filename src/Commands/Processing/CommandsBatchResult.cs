/*
 * Result of the batch command: the inherited message plus one entry per child command that
 * produced a result, keyed by that child's command name.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using System.Collections.Generic;
    using BelvoVik.Tac.ClientServices.Shared;

    /// <summary>
    /// Represents the result of CommandsBatch command.
    /// </summary>
    public class CommandsBatchResult : MessageCommandResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandsBatchResult"/> class.
        /// </summary>
        public CommandsBatchResult()
        {
            // The capacity of 5 is only an initial sizing, and the dictionary grows as needed. The
            // private setter means callers add entries to this instance rather than replacing it.
            this.ResultSet = new Dictionary<string, ICommandResult>(5);
        }

        /// <summary>
        /// Gets the collection of the results of all the executed commands sorted
        /// by the order they were executed.
        /// </summary>
        public Dictionary<string, ICommandResult> ResultSet { get; private set; }
    }
}
