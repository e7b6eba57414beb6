using System;
using System.Security.Principal;

namespace CyvoNex
{
    /// <summary>
    /// Names the world SID ("Everyone") in the language of the OS.
    /// </summary>
    public static class SIDProcessor
    {
        /// <summary>
        /// The account name of the world SID, or null where the OS has none.
        /// </summary>
        public static string NameOfWorldSid
        {
            get
            {
                try
                {
                    // The account name depends on the OS language, so it is looked up here rather
                    // than written as "Everyone".
                    SecurityIdentifier world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    return world.Translate(typeof(NTAccount)).Value;
                }
                catch (Exception)
                {
                    // Any failure to build or translate the SID gives null, so callers must handle
                    // null.
                    return null;
                }
            }
        }
    }
}
