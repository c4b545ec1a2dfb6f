/*
 * A plain Exception subclass that carries only a message.
 */
using System;

namespace CourseManagement.BLL.Objects
{
    public class SignupException : Exception
    {
        public SignupException(string message) : base(message)
        {
        }
    }
}
