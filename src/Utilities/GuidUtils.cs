using System;

namespace RESTfulEngine.Utilities
{
    /// <summary>
    /// Class providing some extended string functions.
    /// </summary>
    static class GuidUtils
    {
        /// <summary>
        /// Returns if a <see cref="string"/> is a valid <see cref="Guid"/>.
        /// </summary>
        /// <param name="guid">THe string to be tested.</param>
        /// <returns>True, if the <see cref="string"/> is a valid <see cref="Guid"/>; otherwise false.</returns>
        public static bool IsValidGuid(string guid)
        {
            Guid guidResult;
            // The "D" format accepts only 32 hex digits with hyphens, with no braces, such as
            // 00000000-0000-0000-0000-000000000000. A null string returns false.
            return Guid.TryParseExact(guid, "D", out guidResult);
        }

        /// <summary>
        /// Validate passwed GUID "string".
        /// </summary>
        /// <param name="guid">String representation of a GUID.</param>
        /// <param name="parameterName">Name of the parameter being validated.</param>
        /// <returns>Validated and formatted Guid as a string if valid. Exception is raised if Guid is not valid.</returns>
        public static string ValidateGuid(string guid, string parameterName)
        {
            if ( !IsValidGuid(guid) )
                throw new ArgumentException("Value must be a valid GUID.", parameterName);
            // Parsing and then re-formatting normalizes the value to lowercase, so uppercase input
            // comes back in lowercase form.
            return Guid.ParseExact(guid, "D").ToString();
        }
    }
}
