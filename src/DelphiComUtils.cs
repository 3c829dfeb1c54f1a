using System;


namespace SmoCOM
{
    public static class DelphiComUtils
    {
        /// <summary>
        /// Decodes a string value passed from Delphi
        /// Delphi will send a string starting with a colon
        /// in place of an empty string, this routine will return an empty string
        /// </summary>
        /// <param name="param">Value passed from Delphi</param>
        /// <returns>Decoded string</returns>
        public static string DecodeStringParam(string param)
        {
            // A null param throws here, so callers must always pass a non-null string.
            if (param.StartsWith(":"))
            {
                // Only one leading colon is removed: ":" gives "" and "::x" gives ":x". A value
                // that really starts with a colon must therefore arrive with an extra one.
                return param.Substring(1);
            }
            else
            {
                return param;
            }
        }

    }
}
