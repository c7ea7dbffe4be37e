/*
 * Inserts one AuditLog row per call, passing every value as a command parameter; because it goes
 * through the shared transaction object, the insert joins a transaction only when one is open.
 */
using Encore.DAL.Interface;

namespace Encore.DAL.Sqlite
{
    public class AuditDataAccess : SqliteDataAccess, IAuditDataAccess
    {
        public void InsertAudit(string userAction, int companyID, int userID, int patientID, int objectID, string detail)
        {
            Execute("INSERT INTO AuditLog (UserAction, CompanyID, UserID, PatientID, ObjectID, Detail) VALUES (@userAction, @companyID, @userID, @patientID, @objectID, @detail)",
                    ("@userAction", userAction), ("@companyID", companyID), ("@userID", userID), ("@patientID", patientID), ("@objectID", objectID), ("@detail", detail));
        }
    }
}
