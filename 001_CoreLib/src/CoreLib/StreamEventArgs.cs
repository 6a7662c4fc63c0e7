// Stand-in for a hidden string table: it returns markers made from the number alone, not text.
namespace CoreLib
{
	public static class StreamEventArgs
	{
		public static string HideDevice(int id) => "#" + id;
	}
}
