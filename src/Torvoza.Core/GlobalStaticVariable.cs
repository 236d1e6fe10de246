using System;

namespace Torvoza.Core
{
    /// <summary>
    /// Where the code is running. It decides how some data-access failures are reported.
    /// </summary>
    public enum LogIdentityEnums
    {
        /// <summary>
        /// On a server (the default): failures are written to the log and then rethrown.
        /// </summary>
        ServerSide = 0,

        /// <summary>
        /// On the user's side: failures are rethrown wrapped in a SqlMsgException that carries the
        /// SQL text, and are not logged.
        /// </summary>
        UserSide
    }

    /// <summary>
    /// Process-wide settings.
    /// </summary>
    public static class GlobalStaticVariable
    {
        /// <summary>
        /// Where this process runs; ServerSide unless the application sets it at start-up.
        /// </summary>
        public static LogIdentityEnums LogIdentity { get; set; }
    }
}
