namespace Lanrilin.Framework.ISC.Messaging.Locator
{
    /// <summary>
    /// Registration status
    /// </summary>
    public enum RegistrationStatus
    {
        /// <summary>
        /// Registered
        /// </summary>
        Registered,

        /// <summary>
        /// Deregistered
        /// </summary>
        Deregistered
    }
}
