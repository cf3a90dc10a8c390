/*
 * Supplies fixed version and build-time strings through static read-only properties.
 */
using System;

namespace PocApplication
{
    public static class VersionInfo
    {
        public static string Version
        {
            get
            {
                return "1.23.012-18.12.95.10a0640d";
            }
        }

        public static string BuildTime
        {
            get
            {
                return "11/21/2024";
            }
        }
    }
}
