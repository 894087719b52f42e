/*
 * Defines exceptions for software update failures: a base type with download and install subtypes,
 * so callers can catch the base to handle either stage or catch one subtype to handle one stage.
 */
namespace Valrolio {
    using System;

    [Serializable]
    public class SoftwareUpdateException : Exception {
        public SoftwareUpdateException(string message) : base(message) {
        }
        /// <summary>
        /// Keeps the underlying failure as InnerException, so its type and stack trace survive the
        /// wrapping.
        /// </summary>
        public SoftwareUpdateException(string message, Exception inner) : base(message, inner) {
        }
    }

    [Serializable]
    public class SoftwareUpdateDownloadException : SoftwareUpdateException {
        public SoftwareUpdateDownloadException(string message) : base(message) {
        }
        public SoftwareUpdateDownloadException(string message, Exception inner) : base(message, inner) {
        }
    }

    [Serializable]
    public class SoftwareUpdateInstallException : SoftwareUpdateException {
        public SoftwareUpdateInstallException(string message) : base(message) {
        }
        public SoftwareUpdateInstallException(string message, Exception inner) : base(message, inner) {
        }    
    }
}
