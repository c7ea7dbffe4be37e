namespace Encore.DAL.Interface
{
    /// <summary>
    /// The audit trail of what users did.
    /// </summary>
    public interface IAuditDataAccess
    {
        void InsertAudit(string userAction, int companyID, int userID, int patientID, int objectID, string detail);
    }
}
