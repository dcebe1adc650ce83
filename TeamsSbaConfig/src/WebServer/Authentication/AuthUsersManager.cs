/*
 * Thread-safe registry of logged-on users, keyed by user name and compared case-insensitively, so
 * "CORP\Admin" and "corp\admin" address the same entry. Adding never overwrites:
 * TryAddAuthUserInfo returns false and logs a warning when the name is already present, and the
 * existing record stays in place. Remove discards the removed record without disposing its
 * identity.
 */
using System;
using System.Collections.Concurrent;
using NLog;

namespace TeamsSbaConfig.WebServer.Authentication
{
    public class AuthUsersManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private ConcurrentDictionary<string, AuthUserInfo> _usersDict;

        public AuthUsersManager()
        {
            _usersDict = new ConcurrentDictionary<string, AuthUserInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public bool TryGetValue(string userName, out AuthUserInfo userInfo)
        {
            return _usersDict.TryGetValue(userName, out userInfo);
        }

        public bool TryAddAuthUserInfo(string userName, AuthUserInfo userInfo)
        {
            bool success = _usersDict.TryAdd(userName, userInfo);

            if (success)
            {
                log.Info("Added new authenticated user '{0}'. Total users: {1}", userName, _usersDict.Count);
            }
            else
            {
                log.Warn("Failed to add authenticated user '{0}'. Total users: {1}", userName, _usersDict.Count);
            }

            return success;
        }

        public bool Remove(string userName)
        {
            AuthUserInfo userInfo;
            return _usersDict.TryRemove(userName, out userInfo);
        }
    }
}
