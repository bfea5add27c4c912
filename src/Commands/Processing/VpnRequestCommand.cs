namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using Newtonsoft.Json;

    /// <summary>
    /// Custom request
    /// </summary>
    public class VpnRequestCommand
    {
        /// <summary>
        /// Command
        /// </summary>
        public string Command { get; set; }
    }
}
