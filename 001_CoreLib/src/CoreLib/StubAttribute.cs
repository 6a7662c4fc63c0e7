namespace CoreLib
{
	public interface StubAttribute
	{
		string ID { get; }
		string DisplayName { get; }
	}
}
