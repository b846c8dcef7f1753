/*
 * Turns an exception into a single string by walking the inner-exception chain and adding Entity
 * Framework validation details where present.
 */
using System;
using System.Linq;
using System.Data.Entity.Validation;

namespace PrilaRo.Mes.DBMServer.Services
{
    public static class ExceptionUtils
    {
        public static string GetInnerExecptionInfo(Exception ex)
        {
            string exception = string.Empty;

            // Each level appends its full ToString text, and recursion then adds the inner
            // exception, so the result grows with every nested level.
            exception += ex.ToString();

            if (ex is DbEntityValidationException)
            {
                exception += GetEntityExecptionInfo((DbEntityValidationException)ex);
            }

            if (ex.InnerException != null)
            {
                exception += GetInnerExecptionInfo(ex.InnerException);
            }

            return exception;
        }

        public static string GetEntityExecptionInfo(DbEntityValidationException ex)
        {
            if (ex == null)
                return string.Empty;
            // Returns an empty string when there are no validation results, so callers can append
            // the result without checking.
            if (ex.EntityValidationErrors == null || ex.EntityValidationErrors.Count() <= 0)
                return string.Empty;
            string exception = "DbEntityValidationException:";
            foreach (DbEntityValidationResult result in ex.EntityValidationErrors)
            {
                if (result.ValidationErrors != null && result.ValidationErrors.Count > 0)
                {
                    // Example: an error on NAME gives '(P:NAME,E:message)'. Errors of one entity
                    // are joined with ';', while those of separate entities follow each other with
                    // no separator.
                    var errors = result.ValidationErrors.Select(p => string.Format("(P:{0},E:{1})", p.PropertyName, p.ErrorMessage));
                    exception += string.Join(";", errors);
                }
            }
            return exception;
        }
    }
}
