// Stand-in for the LiteHtmlSharp HTML renderer: only the Container type, which the scripted HTML
// page contract names as a property type. No member of it is called; a real HTML renderer belongs
// to a UI host.
namespace LiteHtmlSharp
{
	public abstract class Container { }
}
