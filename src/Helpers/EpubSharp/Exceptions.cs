/*
 * The exception family for EPUB handling. Parse errors and write errors derive from EpubException,
 * so one catch handles both, and each prefixes its message with the operation that failed.
 */
using System;
namespace Alessandria.Helpers.EpubSharp
{
    public class EpubException : Exception
    {
        public EpubException(string message)
            : base(message)
        {
        }
    }
    public class EpubParseException : EpubException
    {
        public EpubParseException(string message)
            : base("EPUB parsing error: " + message)
        {
        }
    }
    public class EpubWriteException : EpubException
    {
        public EpubWriteException(string message)
            : base("EPUB write error: " + message)
        {
        }
    }
}
