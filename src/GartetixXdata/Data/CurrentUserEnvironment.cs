using System;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// The signed-in user, as the program sets it at start, and the log that names that user.
    /// </summary>
    public class CurrentUserEnvironment
    {
        public CurrentUserEnvironment(User aCurrentUser)
        {
            CurrentUser = aCurrentUser;
        }

        public User CurrentUser { get; }

        public int CurrentUserId => CurrentUser.UserID;

        public void Log(ErrorLogLevel level = ErrorLogLevel.Info, string name = null, string message = null, Exception ex = null)
        {
            ErrorLogger.StaticLogger.Log(level, name, $"[{CurrentUser?.UserName}] {message}", ex);
        }
    }

    public static class RightsManager
    {
        /// <summary>
        /// The environment of the signed-in user; the program sets it at start.
        /// </summary>
        public static CurrentUserEnvironment UserEnvironment { get; set; }
    }
}
