using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Utils;
using Seldevel.Alerts;

namespace CoreLib
{
	/// <summary>
	/// The alert store: alert, condition and action configs, host and mask bindings and the alert
	/// log, each in its own table of the given database (alerts.db). A record with ID 0 is inserted and gets
	/// the new row's ID; any other ID replaces that row.
	/// </summary>
	internal class ViewScope : Form
	{
		ServerEditor<SqliteConnection> database;
		Action<Exception> onError;

		public ViewScope(ServerEditor<SqliteConnection> database, Action<Exception> onError)
		{
			this.database = database;
			this.onError = onError;
			database.JoinBookmark(connection => Execute(connection,
				"CREATE TABLE IF NOT EXISTS AlertConfigs (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, ConditionID INTEGER, ActionIDs TEXT);" +
				"CREATE TABLE IF NOT EXISTS AlertConditionConfigs (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, ConditionType TEXT, ConfigData TEXT);" +
				"CREATE TABLE IF NOT EXISTS AlertActionConfigs (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, ActionType TEXT, StateTrigger INTEGER, ConfigData TEXT);" +
				"CREATE TABLE IF NOT EXISTS AlertHostBindings (ID INTEGER PRIMARY KEY AUTOINCREMENT, AlertID INTEGER, SessionID TEXT, HostID INTEGER);" +
				"CREATE TABLE IF NOT EXISTS AlertMaskBindings (ID INTEGER PRIMARY KEY AUTOINCREMENT, AlertID INTEGER, IPMask TEXT, Port INTEGER);" +
				"CREATE TABLE IF NOT EXISTS AlertLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, AlertID INTEGER, AlertActionID INTEGER, AlertActionType TEXT, AlertConditionID INTEGER, SessionID TEXT, HostID INTEGER, Timestamp INTEGER, ConditionState INTEGER, ActionDesc TEXT);"));
		}

		static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
		{
			using (var command = connection.CreateCommand())
			{
				command.CommandText = sql;
				foreach (var value in values)
					command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Inserts (id 0) or replaces the row and returns its ID; columns and values pair up in order.
		/// </summary>
		static int Upsert(SqliteConnection connection, string table, int id, string[] columns, params object[] values)
		{
			var parameters = new (string, object)[columns.Length + 1];
			for (int i = 0; i < columns.Length; i++)
				parameters[i] = ("$" + columns[i], values[i]);
			parameters[columns.Length] = ("$ID", id);
			string names = string.Join(", ", columns), places = "$" + string.Join(", $", columns);
			if (id == 0)
			{
				Execute(connection, $"INSERT INTO {table} ({names}) VALUES ({places})", parameters);
				using (var command = connection.CreateCommand())
				{
					command.CommandText = "SELECT last_insert_rowid()";
					return Convert.ToInt32(command.ExecuteScalar());
				}
			}
			Execute(connection, $"INSERT OR REPLACE INTO {table} (ID, {names}) VALUES ($ID, {places})", parameters);
			return id;
		}

		static readonly string[] AlertColumns = { "Name", "ConditionID", "ActionIDs" };
		static readonly string[] ConditionColumns = { "Name", "ConditionType", "ConfigData" };
		static readonly string[] ActionColumns = { "Name", "ActionType", "StateTrigger", "ConfigData" };

		static void UpsertAlert(SqliteConnection connection, AlertConfig config) =>
			config.ID = Upsert(connection, "AlertConfigs", config.ID, AlertColumns, config.Name, config.ConditionID, JsonConvert.SerializeObject(config.ActionIDs));

		static void UpsertCondition(SqliteConnection connection, AlertConditionConfig config) =>
			config.ID = Upsert(connection, "AlertConditionConfigs", config.ID, ConditionColumns, config.Name, config.ConditionType, config.ConfigData?.ToString(Formatting.None));

		static void UpsertAction(SqliteConnection connection, AlertActionConfig config) =>
			config.ID = Upsert(connection, "AlertActionConfigs", config.ID, ActionColumns, config.Name, config.ActionType, config.StateTrigger?.Value, config.ConfigData?.ToString(Formatting.None));

		/// <summary>
		/// The condition and actions are stored first, so the alert row refers to their IDs.
		/// </summary>
		public void HideDevice(AlertComponentConfigBundle bundle)
		{
			database.JoinBookmark(connection =>
			{
				UpsertCondition(connection, bundle.ConditionConfig);
				bundle.AlertConfig.ConditionID = bundle.ConditionConfig.ID;
				bundle.AlertConfig.ActionIDs.Clear();
				foreach (var action in bundle.ActionConfigs)
				{
					UpsertAction(connection, action);
					bundle.AlertConfig.ActionIDs.Add(action.ID);
				}
				UpsertAlert(connection, bundle.AlertConfig);
			});
		}

		public void JoinBookmark(HostMaskAlertBinding binding) => database.JoinBookmark(connection =>
			binding.ID = Upsert(connection, "AlertMaskBindings", binding.ID, new[] { "AlertID", "IPMask", "Port" }, binding.AlertID, binding.IPMask?.ToString(), binding.Port));

		public void EnableEditor(SessionHostAlertBinding binding) => database.JoinBookmark(connection =>
			binding.ID = Upsert(connection, "AlertHostBindings", binding.ID, new[] { "AlertID", "SessionID", "HostID" }, binding.AlertID, binding.SessionID, binding.HostID));

		public void UnregisterServer(AlertConfig config) => database.JoinBookmark(connection => UpsertAlert(connection, config));

		public void ExtractEditor(AlertConditionConfig config) => database.JoinBookmark(connection => UpsertCondition(connection, config));

		public void LoadPackage(AlertActionConfig config) => database.JoinBookmark(connection => UpsertAction(connection, config));

		void Delete(string table, string id) => database.JoinBookmark(connection => Execute(connection, $"DELETE FROM {table} WHERE ID = $ID", ("$ID", id)));

		public void OrderXmlFile(string id) => Delete("AlertMaskBindings", id);

		public void HideProcess(string id) => Delete("AlertHostBindings", id);

		public void CopyPage(string id) => Delete("AlertConfigs", id);

		public void DeployConfig(string id) => Delete("AlertConditionConfigs", id);

		public void OrderStub(string id) => Delete("AlertActionConfigs", id);

		/// <summary>
		/// Reads the rows of a table; a row that fails to read is reported through onError and
		/// skipped.
		/// </summary>
		List<T> Read<T>(string sql, Func<SqliteDataReader, T> read)
		{
			return database.HideDevice(connection =>
			{
				var list = new List<T>();
				using (var command = connection.CreateCommand())
				{
					command.CommandText = sql;
					using (var reader = command.ExecuteReader())
						while (reader.Read())
						{
							try
							{
								list.Add(read(reader));
							}
							catch (Exception exception)
							{
								onError(exception);
							}
						}
				}
				return list;
			});
		}

		static string Text(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);

		static JObject Json(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : JObject.Parse(reader.GetString(index));

		public AlertConfigCollections SearchStore()
		{
			var collections = new AlertConfigCollections();
			collections.AlertConfigs.AddRange(Read("SELECT ID, Name, ConditionID, ActionIDs FROM AlertConfigs ORDER BY ID", r =>
				new AlertConfig { ID = r.GetInt32(0), Name = Text(r, 1) ?? string.Empty, ConditionID = r.GetInt32(2), ActionIDs = JsonConvert.DeserializeObject<List<int>>(r.GetString(3)) }));
			collections.ConditionConfigs.AddRange(Read("SELECT ID, Name, ConditionType, ConfigData FROM AlertConditionConfigs ORDER BY ID", r =>
				new AlertConditionConfig { ID = r.GetInt32(0), Name = Text(r, 1) ?? string.Empty, ConditionType = Text(r, 2), ConfigData = Json(r, 3) }));
			collections.ActionsConfigs.AddRange(Read("SELECT ID, Name, ActionType, StateTrigger, ConfigData FROM AlertActionConfigs ORDER BY ID", r =>
				new AlertActionConfig { ID = r.GetInt32(0), Name = Text(r, 1) ?? string.Empty, ActionType = Text(r, 2), StateTrigger = r.IsDBNull(3) ? null : ConditionStateTrigger.GetFromValue(r.GetInt32(3)), ConfigData = Json(r, 4) }));
			collections.SessionHostAlertBindings.AddRange(Read("SELECT ID, AlertID, SessionID, HostID FROM AlertHostBindings ORDER BY ID", r =>
				new SessionHostAlertBinding(r.GetInt32(0), r.GetInt32(1), Text(r, 2), r.GetInt32(3))));
			collections.HostMaskAlertBindings.AddRange(Read("SELECT ID, AlertID, IPMask, Port FROM AlertMaskBindings ORDER BY ID", r =>
				new HostMaskAlertBinding { ID = r.GetInt32(0), AlertID = r.GetInt32(1), IPMask = IpMask.Parse(r.GetString(2)), Port = r.GetInt32(3) }));
			return collections;
		}

		/// <summary>
		/// Appends the entry and drops the oldest ones beyond the newest keepCount.
		/// </summary>
		public void QuoteNode(AlertLogEntry entry, int keepCount)
		{
			database.JoinBookmark(connection =>
			{
				entry.ID = Upsert(connection, "AlertLog", 0, new[] { "AlertID", "AlertActionID", "AlertActionType", "AlertConditionID", "SessionID", "HostID", "Timestamp", "ConditionState", "ActionDesc" },
					entry.AlertID, entry.AlertActionID, entry.AlertActionType, entry.AlertConditionID, entry.SessionID, entry.HostID, entry.Timestamp.Ticks, (int)entry.ConditionState, entry.ActionDesc);
				Execute(connection, "DELETE FROM AlertLog WHERE ID <= $Last", ("$Last", entry.ID - keepCount));
			});
		}

		public IEnumerable<AlertLogEntry> ExtractMethod()
		{
			return Read("SELECT ID, AlertID, AlertActionID, AlertActionType, AlertConditionID, SessionID, HostID, Timestamp, ConditionState, ActionDesc FROM AlertLog ORDER BY ID", r => new AlertLogEntry
			{
				ID = r.GetInt32(0),
				AlertID = r.GetInt32(1),
				AlertActionID = r.GetInt32(2),
				AlertActionType = Text(r, 3),
				AlertConditionID = r.GetInt32(4),
				SessionID = Text(r, 5),
				HostID = r.GetInt32(6),
				Timestamp = new DateTime(r.GetInt64(7), DateTimeKind.Utc),
				ConditionState = (ConditionTriggeredState)r.GetInt32(8),
				ActionDesc = Text(r, 9)
			});
		}
	}
}
