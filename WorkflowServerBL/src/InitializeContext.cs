/*
 * Tells whether a module initializes before or after the database connection.
 */
namespace WorkflowServerBL
{
    public enum InitializeContext
    {
        AfterDatabaseConnected,
        BeforeDatabaseConnected
    }
}
