/*
 * Inserts or replaces one host record for a session, with the IP, DNS name, description, host ID
 * and update number supplied by the caller. The class derives from PathHelper, so callers set each
 * parameter's Value and call OrderXmlFile, which fails when nothing was written.
 */
using System;
using System.Data;

using CoreLib;


using Microsoft.Data.Sqlite;

namespace Seldevel.Persistence
{
  public class HostInsert: PathHelper
  {
    private SqliteParameter sessionParam;
    private SqliteParameter ipParam;
    private SqliteParameter dnsParam;
    private SqliteParameter descriptionParam;
    private SqliteParameter hostIDParam;
    private SqliteParameter updateNumber;

    public HostInsert(SqliteConnection connection)
      : base(connection)
    {
    }

    public SqliteParameter SessionParam
    {
      get { return sessionParam; }
      set { sessionParam = value; }
    }

    public SqliteParameter IPParam
    {
      get { return ipParam; }
      set { ipParam = value; }
    }

    public SqliteParameter DNSParam
    {
      get { return dnsParam; }
      set { dnsParam = value; }
    }

    public SqliteParameter DescriptionParam
    {
      get { return descriptionParam; }
      set { descriptionParam = value; }
    }

    public SqliteParameter HostIDParam
    {
      get { return hostIDParam; }
      set { hostIDParam = value; }
    }

    public SqliteParameter UpdateNumber
    {
      get { return updateNumber; }
      set { updateNumber = value; }
    }

    protected override string SqlCommandText
    {
      // On a unique-key clash SQLite deletes the existing Hosts row and inserts this one, so the
      // last write for that key wins.
      get { return @"insert or replace into Hosts (Session,IP,DNS,Description,HostID,UpdateNumber) values (@session,@ip,@dns,@description,@hostID,@updateNumber)"; }
    }

    /// <summary>
    /// HostID binds as Int32, while the update number binds as Int64.
    /// </summary>
    protected override void FillParameters()
    {
      SessionParam=AddParameter("@session", DbType.Int32);
      IPParam=AddParameter("@ip", DbType.String);
      DNSParam=AddParameter("@dns", DbType.String);
      DescriptionParam=AddParameter("@description", DbType.String);
      HostIDParam=AddParameter("@hostID", DbType.Int32);
      UpdateNumber=AddParameter("@updateNumber", DbType.Int64);
    }       
  }
}
