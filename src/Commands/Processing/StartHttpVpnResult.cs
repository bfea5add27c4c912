namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Start VPN result
    /// </summary>
    public class StartHttpVpnResult : MessageCommandResult
    {
    }
}
