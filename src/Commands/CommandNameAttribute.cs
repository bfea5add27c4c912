namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    /// <summary>
    /// This class represents the command name attribute that will be used by the generic command processor.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    internal sealed class CommandNameAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandNameAttribute"/> class.
        /// </summary>
        /// <param name="nameOfCommand">The name of the command to which this attribute will be applied.</param>
        public CommandNameAttribute(string nameOfCommand)
        {
            this.CommandName = nameOfCommand;
            this.RequireResponseEncryption = true;
            this.RequireParametersEncryption = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandNameAttribute"/> class.
        /// </summary>
        /// <param name="nameOfCommand">The name of the command to which this attribute will be applied.</param>
        /// <param name="requireResponseEncryption">Whether response encryption should be required.</param>
        public CommandNameAttribute(string nameOfCommand, bool requireResponseEncryption)
        {
            this.CommandName = nameOfCommand;
            this.RequireResponseEncryption = requireResponseEncryption;
            this.RequireParametersEncryption = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether response encryption is required.
        /// </summary>
        public bool RequireResponseEncryption { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether paramters encryption is required.
        /// </summary>
        public bool RequireParametersEncryption { get; set; }

        /// <summary>
        /// Gets the name of the command attribute.
        /// </summary>
        public string CommandName { get; private set; }
    }
}
