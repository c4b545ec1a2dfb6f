/*
 * Contract for writing info, warning and error messages, optionally with an exception, module name
 * or details.
 */
using System;

namespace Briretro.BLL.Managers
{
    public interface ILogger
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception);

        void Error(string message, Exception exception, string moduleName);

        void Error(string message, string details);
    }
}
