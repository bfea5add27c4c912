/*
 * Declares the host core update's result, which adds no members to its base.
 */
using BelvoVik.Tac.ClientServices.Core.Commands.Processing;

namespace BelvoVik.Tac.ClientServices.Core.Commands.ServiceCommands
{
    public class UpdateHostCoreResult : MessageCommandResult
    { 
    }
}
