using System;

using System.Runtime.InteropServices;

namespace TeamsSbaConfig.NativeWin32
{
    using System.ComponentModel;
    using System.IO;

    /// <summary>   User profile methods. </summary>
    internal class UserProfileMethods
    {
        #region Constants.

        /// <summary>   If this flag is set, no user interface will be displayed. </summary>
        private const uint PI_NOUI = 0x00000001;

        /// <summary>
        /// This is the Win32 ERROR_INSUFFICIENT_BUFFER code returned by the size query.
        /// </summary>
        private const int ErrorInsufficientBuffer = 122;

        #endregion Constants.

        #region Imports.

        /// <summary>   Loads the specified user's profile. </summary>
        ///
        /// <param name="hToken">       Token (TokenHandle) of the account.</param>
        /// <param name="lpProfileInfo">    [in,out] The profile information.</param>
        ///
        /// <returns>
        /// true if the load is successful, false if not.
        /// </returns>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool LoadUserProfile(SafeTokenHandle hToken, ref PROFILEINFO lpProfileInfo);

        [DllImport("Userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool UnloadUserProfile(SafeTokenHandle hToken, IntPtr lpProfileInfo);

        /// <summary>
        /// Unicode is fixed here so the size, counted in characters, matches the StringBuilder
        /// capacity.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetUserProfileDirectory(SafeTokenHandle token, System.Text.StringBuilder profileDir, ref int size);

        #endregion

        /// <summary>   User profile information. </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROFILEINFO
        {
            /// <summary>   Size of the structure. </summary>
            public int dwSize;

            /// <summary>   This parameter can include the following flag. PI_NOUI = 0x00000001. </summary>
            public uint dwFlags;

            /// <summary>   Name of the user. This member is used as the base file name of the user's profile
            ///  directory. 
            ///  
            ///  The lpUserName parameter must not be null. </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public String lpUserName;

            /// <summary>   The path of the user's roaming profile. This member may be NULL.
            ///  </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public String lpProfilePath;

            /// <summary>   The path of the default user profile. This member may be NULL. </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public String lpDefaultPath;

            /// <summary>   Name of the authentication server used to find the user object. If this member is null,
            ///  the ServerName key is read from the user's registry hive. For non-roaming user profiles,
            ///  this member can be null. This member may be NULL. </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public String lpServerName;

            /// <summary>   Path of the local or network policy file. If this member is null, only the
            ///  local policy is applied. This member may be NULL. </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public String lpPolicyPath;

            /// <summary>   Receives a handle to the user's registry key when the profile has been loaded.
            ///  It is passed to UnloadUserProfile. </summary>
            public IntPtr hProfile;
        }

        /// <summary>   (Immutable) the log. </summary>
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private static void ThrowWin32Error(string text)
        {
            // The exception is thrown and caught here only so it can be logged with its stack
            // trace before being rethrown. The last Win32 error must be read before any other
            // native call.
            try
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception exc)
            {
                log.Warn(exc, text);
                throw;
            }
        }

        #region Load / Unload

        public static void LoadUnloadUserProfile(SafeTokenHandle hToken, string userName)
        {
            // dwSize must hold the marshalled size of the struct. PI_NOUI keeps the load from
            // showing any user interface. The user name is required and must not be null.
            var info = new PROFILEINFO
                {
                    dwSize = Marshal.SizeOf(typeof(PROFILEINFO)),
                    lpUserName = userName,
                    dwFlags = PI_NOUI,
                };

            //LOADING - fill PROFILEINFO struct with user information
            if (LoadUserProfile(hToken, ref info))
            {
                log.Info("Successfully loaded user '{0}' profile", userName);

                // The profile is unloaded as soon as it loads. It is loaded only to make sure it
                // exists, and hProfile is the registry handle that LoadUserProfile filled in.
                if (UnloadUserProfile(hToken, info.hProfile))
                {
                    log.Info("Successfully unloaded user '{0}' profile", userName);

                    //sanity check
                    try
                    {
                        // The directory check only produces log entries. Any failure here is
                        // logged and swallowed, so it never undoes or fails the load and unload
                        // that already succeeded.
                        string userAppDataDir = null;
                        int profileDirSize = 0;
                        // Passing a null buffer with size zero makes the call fail with
                        // ERROR_INSUFFICIENT_BUFFER and write the required length, in characters,
                        // into profileDirSize. The error code has to be read straight away, before
                        // any other call can overwrite it.
                        if ((!GetUserProfileDirectory(hToken, null, ref profileDirSize)) &&
                             (Marshal.GetLastWin32Error() == ErrorInsufficientBuffer))
                        {
                            // The capacity comes from the first call, so the second call is
                            // expected to fit. If it still fails, userAppDataDir stays null and
                            // the warning below is logged.
                            var profileDir = new System.Text.StringBuilder(profileDirSize);
                            if (GetUserProfileDirectory(hToken, profileDir, ref profileDirSize))
                            {
                                userAppDataDir = profileDir.ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(userAppDataDir))
                        {
                            log.Warn("User '{0}' profile dir is null/empty", userName);
                        }
                        else
                        {
                            if (Directory.Exists(userAppDataDir))
                            {
                                log.Info("User '{0}' profile directory exists OK at '{1}'", userName, userAppDataDir);
                            }
                            else
                            {
                                log.Warn("User '{0}' profile directory should be at '{1}', but directory does not exist!", userName, userAppDataDir);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        log.Warn(exc, "Error getting userAppDataDir");
                    }
                }
                else
                {
                    // A failed unload throws, even though the load worked, so the directory check
                    // never runs.
                    ThrowWin32Error("UnloadUserProfile error");
                }
            }
            else
            {
                // If the load fails, nothing is unloaded and the directory is never queried.
                ThrowWin32Error("LoadUserProfile error");
            }
        }

        #endregion
    }
}
