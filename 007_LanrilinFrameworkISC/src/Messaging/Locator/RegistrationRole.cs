namespace Lanrilin.Framework.ISC.Messaging.Locator
{
    /// <summary>
    /// Registration role
    /// </summary>
    public enum RegistrationRole
    {
        /// <summary>
        /// Passive
        /// </summary>
        Passive,

        /// <summary>
        /// Active
        /// </summary>
        Active
    }
}
