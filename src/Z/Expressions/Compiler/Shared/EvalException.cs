using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Z.Expressions.Compiler.Shared
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [ComVisible(false)]
    public class EvalException : Exception
    {
        #region Properties

        public string OriginalCode { get; set; }
        public string ParsedCode { get; set; }
        public string Token { get; set; }
        public int StartPosition { get; set; }
        public string NearText { get; set; }

        #endregion

        public EvalException(string message) : base(message)
        {
        }

        public EvalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public EvalException(EvalException exception, Exception innerException) : base(exception.Message, innerException)
        {
            StartPosition = exception.StartPosition;
            NearText = exception.NearText;
            Token = exception.Token;
        }

        internal static EvalException CloneWithPrefix(string message, EvalException exception)
        {
            return new EvalException(message + exception.Message)
            {
                StartPosition = exception.StartPosition,
                NearText = exception.NearText,
                Token = exception.Token,
            };
        }
    }
}
