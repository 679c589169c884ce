namespace Lanrilin.Framework.ISC.Data.Command
{
    /// <summary>
    /// Interface for the components that can execute commands
    /// </summary>
    public interface IDevicable
    {
        /// <summary>
        /// Execute a command
        /// </summary>
        /// <param name="command">The command</param>
        /// <returns>TRUE if successfull, FALSE otherwise</returns>
        bool Perform(ICommand command);
    }
}
