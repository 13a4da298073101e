/*
 * Returns this library assembly's version, not the launching executable's.
 */
using System.Reflection;

namespace VALTELIN.Common
{
    public static class Util
    {
        public static System.Version GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
