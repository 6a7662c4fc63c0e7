// Stand-in for a hidden string table: it returns markers made from the number alone, not text.
namespace CoreLib
{
	public static class ScreenCore
	{
		public static string Find(int id) => "@" + id;
	}
}
