/*
 * Input for the batch command: the map of command names to their JSON parameter strings, and the
 * flag that decides whether a throwing child aborts the batch. Both AreValid overloads apply the
 * same single rule, that the map must contain at least one entry.
 */
using System.Collections.Generic;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Input parameter for the CommandsBatch command.
    /// </summary>
    public class CommandsBatchParameters : ICommandParameters
    {
        /// <summary>
        /// Gets or sets a value indicating whether failures on specific child commands should
        /// be ignored, setting the result status code to completedWithErrors or not.
        /// </summary>
        public bool IgnoreFailures { get; set; }

        /// <summary>
        /// Gets or sets the set of commands to be executed in the provided order.
        /// The key of the dictionary contains the command name, the value contains the
        /// JSON string representing the parameters of the command.
        /// </summary>
        public Dictionary<string, string> CommandContexts { get; set; }

        /// <summary>
        /// Returns True if the parameters received are valid, False otherwise.
        /// </summary>
        /// <returns>True if the parameters received are valid, False otherwise.</returns>
        public bool AreValid()
        {
            // CommandContexts has no initializer, so a JSON object without that property
            // deserializes to null here and fails validation. An empty map fails too.
            return CommandContexts != null && CommandContexts.Count > 0;
        }

        /// <summary>
        /// Returns True if the parameters received are valid, False otherwise.
        /// </summary>
        /// <param name="siteAddress">The address of the site which will receive the request.</param>
        /// <returns>True if the parameters received are valid, False otherwise.</returns>
        public bool AreValid(string siteAddress)
        {
            // siteAddress is not used. This overload returns the same answer as the parameterless
            // check.
            return AreValid();
        }
    }
}
