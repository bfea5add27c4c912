namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// Lets the host and the core call each other by name, beyond the contract's members.
    /// </summary>
    public interface ICustomInvoke
    {
        object CustomInvoke(string invocationName, object[] parameters);
    }
}
