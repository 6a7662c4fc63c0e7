using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Persistence;

namespace Seldevel.ViewModel
{
	/// <summary>
	/// The state entry of a workspace archive: the squad and the add-in settings, whose text names
	/// the sessions by ID.
	/// </summary>
	public class WorkspaceState
	{
		public string SquadGuid { get; set; }
		public string SquadDescription { get; set; }
		public JObject AddinSettings { get; set; }

		public static WorkspaceState Create(ISquad squad, JObject addinSettings)
		{
			return new WorkspaceState { SquadGuid = squad.Guid.ToString(), SquadDescription = squad.Description, AddinSettings = addinSettings };
		}

		public static WorkspaceState FromJson(string json)
		{
			return JsonConvert.DeserializeObject<WorkspaceState>(json);
		}

		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
