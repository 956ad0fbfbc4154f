namespace BrasaVo.Core
{
    public enum Scope
    {
        /// <summary>
        /// The same for everyone on a server.
        /// </summary>
        Server,
        /// <summary>
        /// Each player's own.
        /// </summary>
        Client,
    }
}
