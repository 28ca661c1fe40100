using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace TaasWebServiceClient
{
    /// <summary>
    /// UploadException
    /// </summary>
    [Serializable]
    public class UploadException : System.Exception
    {
        /// <summary>
		/// Initializes a new instance of the <see cref="UploadException"/> class.
		/// </summary>
        public UploadException()
        {
        }

        /// <summary>
		/// Initializes a new instance of the <see cref="UploadException"/> class.
		/// </summary>
		/// <param name="message">message</param>
		public UploadException(string message) : base(message)
		{
		}

        /// <summary>
		/// Initializes a new instance of the <see cref="UploadException"/> class.
		/// </summary>
		/// <param name="message">message</param>
        /// <param name="innerException">innerException</param>
		public UploadException(string message, Exception innerException) : base(message, innerException)
		{
		}

        /// <summary>
		/// Initializes a new instance of the <see cref="UploadException"/> class.
		/// </summary>
		/// <param name="info">Serialization data</param>
        /// <param name="context">Serialization context</param>
		protected UploadException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
		}
    }
}
