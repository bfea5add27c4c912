namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    /// <summary>
    /// A command that the interpreter builds by name, fills with parameters and runs.
    /// </summary>
    /// <typeparam name="TParams">The type of the command parameters.</typeparam>
    /// <typeparam name="TResult">The type of the command result.</typeparam>
    public interface ICommand<out TParams, out TResult>
        where TParams : ICommandParameters
        where TResult : ICommandResult
    {
        /// <summary>
        /// Gets the command state.
        /// </summary>
        CommandState State { get; }

        /// <summary>
        /// Gets the parameters of the command.
        /// </summary>
        TParams Parameters { get; }

        /// <summary>
        /// Gets the command result.
        /// </summary>
        TResult Result { get; }

        /// <summary>
        /// Gets the monitor the command logs to.
        /// </summary>
        IMonitor Monitor { get; }

        /// <summary>
        /// Creates a new, empty result.
        /// </summary>
        TResult CreateResult();

        /// <summary>
        /// Reads the parameters from a JSON string.
        /// </summary>
        void ReadParameters(string jsonString);

        /// <summary>
        /// Runs the command.
        /// </summary>
        void Run(CommandContext context);
    }

    /// <summary>
    /// The parameters of a command.
    /// </summary>
    public interface ICommandParameters
    {
        /// <summary>
        /// Returns true when the parameters are valid for any caller.
        /// </summary>
        bool AreValid();

        /// <summary>
        /// Returns true when the parameters are valid for the calling site.
        /// </summary>
        /// <param name="siteAddress">The address of the calling site.</param>
        bool AreValid(string siteAddress);
    }

    /// <summary>
    /// The result of a command.
    /// </summary>
    public interface ICommandResult
    {
        /// <summary>
        /// Gets the message of the result.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Returns the JSON text of the result.
        /// </summary>
        string ToJsonString();
    }

    /// <summary>
    /// The state of a command.
    /// </summary>
    public enum CommandState
    {
        NotStarted,
        Running,
        Completed,
        CompletedWithErrors,
        Failed,
        Unknown
    }

    /// <summary>
    /// The environment a command runs in.
    /// </summary>
    public class CommandContext
    {
        /// <summary>
        /// Gets or sets the command name.
        /// </summary>
        public string CommandName { get; set; }

        /// <summary>
        /// Gets or sets the JSON text of the parameters.
        /// </summary>
        public string ParametersJson { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the request that carries the command.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Gets or sets the address of the site that sent the command.
        /// </summary>
        public string SiteHost { get; set; }
    }

    /// <summary>
    /// A logging facility.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Gets or sets the identifier of the request that the entries belong to.
        /// </summary>
        string RequestId { get; set; }

        void Debug(string format, params object[] args);

        void Info(string format, params object[] args);

        void Warning(string format, params object[] args);

        void Error(string format, params object[] args);
    }

    /// <summary>
    /// A command-level HTTP response: status, description and body text.
    /// </summary>
    internal interface IHttpResponse
    {
        System.Net.HttpStatusCode StatusCode { get; set; }

        string StatusDescription { get; set; }

        string Body { get; set; }
    }
}
