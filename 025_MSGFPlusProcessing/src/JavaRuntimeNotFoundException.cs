using System;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Java Runtime Not Found Exception.
    /// </summary>
    public class JavaRuntimeNotFoundException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public JavaRuntimeNotFoundException(string message)
            : base (message)
        {
        }
    }
}
