/*
 * Holds one process-wide IDBCommunication2, created as SQLiteCommunication2 for the configured
 * database path.
 */
namespace Common
{
  public static class DBCommunicationsSingleton
  {
    public static IDBCommunication2 DbComm = new SQLiteCommunication2(CommonConfig.Paths.PathToDBFile);
  }
}
