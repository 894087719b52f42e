/*
 * Declares a serializable exception that adds no members, passing its message and any inner
 * exception to SoftwareUpdateException.
 */
using System;

namespace Valrolio
{
    [Serializable]
    public class SoftwareUpdateCheckException : SoftwareUpdateException
    {
        public SoftwareUpdateCheckException(string message) : base(message) { }
        /// <summary>
        /// Hands the causing exception to the base constructor so it stays attached as the inner
        /// exception.
        /// </summary>
        public SoftwareUpdateCheckException(string message, Exception inner) : base(message, inner) { }
    }

}
