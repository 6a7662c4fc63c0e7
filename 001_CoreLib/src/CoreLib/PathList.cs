using Jint;

namespace CoreLib
{
	public delegate void PathList(Engine engine, RegistrySite loader, ActivityScope result);
}
