namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// A network as the operating system's network list gives it.
    /// </summary>
    internal interface INetwork
    {
    }

    /// <summary>
    /// Wraps a network of the operating system's network list.
    /// </summary>
    internal class Network
    {
        private readonly INetwork _network;

        internal Network(INetwork network)
        {
            _network = network;
        }
    }
}
