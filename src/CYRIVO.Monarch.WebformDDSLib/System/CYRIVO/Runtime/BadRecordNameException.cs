using System;
using System.Diagnostics.CodeAnalysis;

namespace CYRIVO.Runtime
{
    /// <summary>
    /// A class representing a runtime exception.
    /// </summary>
    public class BadRecordNameException : System.Exception
    {
        /// <summary>
        /// Carries no custom message, so Message falls back to Exception's default text.
        /// </summary>
        public BadRecordNameException() : base() { }
    }
}
