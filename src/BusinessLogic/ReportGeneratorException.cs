/*
 * An exception that can only be built with a message, because the parameterless constructor is
 * private.
 */
using System;

namespace RESTfulEngine.BusinessLogic
{
    public class ReportGeneratorException : Exception
    {
        private ReportGeneratorException(){}


        public ReportGeneratorException(string message)
            : base(message)
        {
        }

    }
}
