/*
 * Version strings kept as compile-time constants, in dotted and four-part forms, with separate
 * entries for ARROW and the REST API.
 */
using System.Runtime.CompilerServices;

namespace net.obteren
{
    internal static class VersionNumbers
    {
        public const string VERSION_STR = "26.3.0";
        public const string VERSION_NUMERIC_STR = "26.3.0.0";
        public const string ARROW_VERSION_STR = "26.3.0";
        public const string ARROW_MAJOR_VERSION_STR = "16.0.0.0";
        public const string REST_API_VERSION = "2.0.0.0";
    }
}
