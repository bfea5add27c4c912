namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    using Newtonsoft.Json;

    /// <summary>
    /// This class represents the common command result implementation that displays a
    /// message to the user along with success/fail result of the operation that is being
    /// executed one the client machine.
    /// </summary>
    public class MessageCommandResult : ICommandResult
    {
        /// <summary>
        /// The error code to return.
        /// </summary>
        private int _errorCode = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCommandResult"/> class.
        /// </summary>
        public MessageCommandResult()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCommandResult"/> class
        /// with the given error code and message.
        /// </summary>
        /// <param name="errorCode">The error code to return.</param>
        /// <param name="message">The message to display.</param>
        public MessageCommandResult(int errorCode, string message)
        {
            Message = message;
            _errorCode = errorCode;
        }

        /// <summary>
        /// Gets or sets the error code that will be returned.
        /// </summary>
        /// <value>The error code to return.</value>
        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        /// <summary>
        /// Gets or sets the command execution status to be returned to the server.
        /// </summary>
        /// <value>The status.</value>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the message to display to the user
        /// </summary>
        /// <value>Message to display</value>
        public string Message { get; set; }

        /// <summary>
        /// Acts as the interface implementation that provides command-specific
        /// JSON-based command processing at runtime (iCommandResult).
        /// </summary>
        /// <returns>
        /// An encapsulation of the message provided in the <see cref="MessageCommandResult"/> instance.
        /// </returns>
        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
