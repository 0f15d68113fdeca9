/*
 * Contract for logging an exception, either from an MVC ExceptionContext or passed directly.
 */
using System;
using System.Web.Mvc;

namespace bralenia
{
    public interface ILog
    {
        void LogException(ExceptionContext exceptioncontext);
        void LogException(Exception ex);
    }
}
