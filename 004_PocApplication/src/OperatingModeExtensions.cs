/*
 * Converts OperatingMode values to and from lowercase string names, throwing ArgumentException for
 * any mode or text other than Production and Development.
 */
using System;

namespace PocApplication
{
    public static class OperatingModeExtensions
    {
        /// <summary>
        /// Inverse of Mode, so ModeString().Mode() round-trips for both supported modes.
        /// </summary>
        public static string ModeString(this OperatingMode om)
        {
            switch(om)
            {
                case OperatingMode.Production:
                    return "production";
                case OperatingMode.Development:
                    return "development";
                default:
                    throw new ArgumentException("Unsupported mode " + om);
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "Production", " production" and null all
        /// throw.
        /// </summary>
        public static OperatingMode Mode(this string s)
        {
            if(s == "production")
            {
                return OperatingMode.Production;
            }
            else if(s == "development")
            {
                return OperatingMode.Development;
            }
            else
            {
                throw new ArgumentException(s + " is not a valid mode");
            }
        }
    }
}
