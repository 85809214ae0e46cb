/*
 * Declares the four logging levels: information, warning, error and exception.
 */
using System;
namespace Alnovo.App.PCL.Logging
{
    public interface ILogger
    {
        void LogInformation(string information);

        void LogWarning(string warning);

        void LogError(string error);

        void LogException(System.Exception ex);
    }
}
