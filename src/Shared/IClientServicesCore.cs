namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// What the host program calls on the core it loads.
    /// </summary>
    public interface IClientServicesCore
    {
        /// <summary>
        /// Starts the core's background work.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the core's background work and its command execution.
        /// </summary>
        void Stop();

        /// <summary>
        /// Processes one HTTP request received by the host.
        /// </summary>
        /// <param name="channelId">What the host tells of the channel the request came on.</param>
        /// <param name="requestNumber">What the host tells of the request's place on that channel.</param>
        /// <param name="request">The request.</param>
        /// <returns>The response to write back.</returns>
        IHttpResponse ProcessRequest(int channelId, int requestNumber, IHttpRequest request);
    }
}
