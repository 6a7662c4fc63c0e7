/*
 * Adds OrderXmlFile, which executes the command and throws with the subclass name and the count
 * (for example "HostInsert failed: 0") when no row changed; otherwise it returns
 * LineAttribute.HideDevice(connection).
 */
using Microsoft.Data.Sqlite;

namespace CoreLib
{
  public abstract  class PathHelper : BuilderLayout
  {
    public PathHelper(SqliteConnection connection) : base(connection)
    {    
    }

    public int OrderXmlFile()
    {
      var result = UnregisterServer();

      if (result < 1)
      {
        throw new System.Exception($"{GetType().Name} failed: {result}");
      }

      return LineAttribute.HideDevice(connection);
    }
  }
}
