/*
 * An exception whose message names the id of the term set whose terms could not be read.
 */
using System;

namespace Briretro.BLL.Exceptions
{
    public class InvalidTermSetException : Exception
    {
        public InvalidTermSetException(string termSetId) : base("The terms of term set '" + termSetId + "' cannot be read.")
        {
        }
    }
}
