namespace TelteRa.License
{
    /// <summary>
    /// Traps validation failures that do not imply a bad license
    /// </summary>
    [System.Serializable]
    public class ValidationException : System.Exception
    {
        /// <summary>
        /// Carries the reason validation failed, so callers can branch on the status instead of
        /// parsing the message. It keeps its default value when the parameterless or serialization
        /// constructor is used.
        /// </summary>
        public ValidationStatus ValidationStatus { get; set; }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public ValidationException() 
        { }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public ValidationException(ValidationStatus status)
        {
            // No message is passed to the base here, so Message is the framework's default text
            // and only the status says why validation failed.
            ValidationStatus = status;
        }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        public ValidationException(ValidationStatus status, System.Exception inner) : base("Validation Failed", inner)
        {
            // Holds the underlying exception as InnerException, alongside the fixed "Validation
            // Failed" message and the status.
            ValidationStatus = status;
        }

        /// <summary>
        /// <para>Standard exception constructor</para>
        /// </summary>
        protected ValidationException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
