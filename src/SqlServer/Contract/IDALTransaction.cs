namespace Encore.SqlServer.Contract
{
    /// <summary>
    /// The database transaction that the data access classes run their commands in while it is open.
    /// </summary>
    public interface IDALTransaction
    {
        void BeginTransaction();

        void CommitTransaction();

        void RollbackTransaction();
    }
}
