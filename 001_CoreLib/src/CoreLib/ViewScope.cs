using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Seldevel.Alerts;

namespace CoreLib
{
	/// <summary>
	/// Alert-configuration store of PackageDesigner. Nothing reads AlertConfigStorage yet, and its
	/// tables are not in the code, so every member throws NotSupportedException.
	/// </summary>
	class ViewScope : Form
	{
		public ViewScope(ServerEditor<SqliteConnection> conn, Action<Exception> errorLog) { }
		public void HideDevice(AlertComponentConfigBundle bundle) => throw new NotSupportedException();
		public void JoinBookmark(HostMaskAlertBinding binding) => throw new NotSupportedException();
		public void EnableEditor(SessionHostAlertBinding binding) => throw new NotSupportedException();
		public void UnregisterServer(AlertConfig config) => throw new NotSupportedException();
		public void ExtractEditor(AlertConditionConfig config) => throw new NotSupportedException();
		public void LoadPackage(AlertActionConfig config) => throw new NotSupportedException();
		public void OrderXmlFile(string id) => throw new NotSupportedException();
		public void HideProcess(string id) => throw new NotSupportedException();
		public void CopyPage(string id) => throw new NotSupportedException();
		public void DeployConfig(string id) => throw new NotSupportedException();
		public void OrderStub(string id) => throw new NotSupportedException();
		public AlertConfigCollections SearchStore() => throw new NotSupportedException();
		public void QuoteNode(AlertLogEntry entry, int count) => throw new NotSupportedException();
		public IEnumerable<AlertLogEntry> ExtractMethod() => throw new NotSupportedException();
	}
}
