/*
 * Defines four serializable exception types: a general one, one for module load failures, a
 * subclass of it that carries a second nested exception beside the inner one, and one with only a
 * parameterless public constructor. Each has a protected (SerializationInfo, StreamingContext)
 * constructor so it can be rebuilt from serialized data. The nested-exception subclass writes its
 * extra field in GetObjectData and reads it back in that constructor under the same key, so the
 * two must stay in step. Its ToString lays out the message, the primary (inner) exception and the
 * nested exception as one block of text.
 */
using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Serializable exception; the protected constructor lets it be deserialized.
    /// </summary>
    [global::System.Serializable]
    internal class Exception : global::System.Exception
    {
        // Constructors
        public Exception(string message, global::System.Exception innerException) : base(message, innerException)
        {
        }

        public Exception(string message) : base(message)
        {
        }

        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from System.Exception directly, not from the Exception class above; its Nested
    /// constant holds a fixed line of text about a nested exception.
    /// </summary>
    [Serializable]
    internal class ModuleLoadException : global::System.Exception
    {
        // Constructors
        public ModuleLoadException(string message, global::System.Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        // Fields
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }

    /// <summary>
    /// Pairs a primary exception, held as InnerException, with a second nested exception that
    /// occurred after it; ToString shows both.
    /// </summary>
    [global::System.Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        // Fields
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        /// <summary>
        /// Not part of the base Exception state, so it is written by hand in GetObjectData and read
        /// back by the protected constructor.
        /// </summary>
        private global::System.Exception nestedException;

        // Constructors
        protected ModuleLoadExceptionHandlerException(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            // Restores the nested exception stored under the same key by GetObjectData.
            NestedException = (global::System.Exception)info.GetValue("NestedException", typeof(global::System.Exception));
        }


        /// <summary>
        /// nestedException may be null; ToString then prints an empty nested section instead of
        /// failing.
        /// </summary>
        public ModuleLoadExceptionHandlerException(string message, global::System.Exception innerException, global::System.Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public global::System.Exception NestedException
        {
            // Properties
            get
            {
                return nestedException;
            }
            set
            {
                nestedException = value;
            }
        }

        // Methods
        public override string ToString()
        {
            string nestedText;
            string innerText;
            // Missing inner or nested exceptions print as empty text instead of throwing.
            if (this.InnerException != null)
            {
                innerText = this.InnerException.ToString();
            }
            else
            {
                innerText = string.Empty;
            }
            if (this.NestedException != null)
            {
                nestedText = this.NestedException.ToString();
            }
            else
            {
                nestedText = string.Empty;
            }
            // Placeholders: {0} is the runtime type, {1} the message, {2} the inner exception text
            // and {3} the nested exception text; null pieces become empty strings.
            return string.Format(formatString,
                this.GetType(),
                (this.Message == null) ? string.Empty : this.Message,
                (innerText == null) ? string.Empty : innerText,
                (nestedText == null) ? string.Empty : nestedText);
        }

        /// <summary>
        /// The nested exception must be added here or it is lost when the object is serialized.
        /// </summary>
        [global::System.Security.SecurityCritical]
        public override void GetObjectData(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
        {
            // Base data goes in first; the key "NestedException" must match the one the protected
            // constructor reads, or the nested exception comes back as a missing entry.
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(global::System.Exception));
        }
    }

    /// <summary>
    /// Apart from deserialization it has only a parameterless constructor, so the base class
    /// supplies the default message.
    /// </summary>
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : global::System.Exception
    {
        // Constructors
        public OpenMPWithMultipleAppdomainsException()
        {
        }

        /// <summary>
        /// Deserialization constructor needed for the Serializable attribute to work.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
