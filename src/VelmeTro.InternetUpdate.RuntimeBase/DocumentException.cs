#region Using

using System;

#endregion

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// Represents a document exception.
    /// </summary>
    internal class DocumentException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DocumentException class.
        /// </summary>
        /// <param name="message">
        /// A message describing the exception.
        /// </param>
        public DocumentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DocumentException class.
        /// </summary>
        /// <param name="message">
        /// A message describing the exception.
        /// </param>
        /// <param name="innerException">
        /// The inner exception that resulted in this exception.
        /// </param>
        public DocumentException(
            string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
