/*
 * Writes one audit entry per call, storing the action's enum name as text with the ids and detail,
 * through the audit data access object that DIContext shares under the name AuditDataAccess.
 */
using Encore.DAL.Interface;
using Encore.DI;

namespace Encore.Auditor
{
    public enum UserAction
    {
        DeviceFileImport
    }

    /// <summary>
    /// Records what users did in the audit trail.
    /// </summary>
    public static class AuditBL
    {
        public static void LogAudit(UserAction userAction, int companyID, int userID, int patientID, int objectID, string detail)
        {
            IAuditDataAccess dal = (IAuditDataAccess)DIContext.GetObject("AuditDataAccess");
            dal.InsertAudit(userAction.ToString(), companyID, userID, patientID, objectID, detail);
        }
    }
}
