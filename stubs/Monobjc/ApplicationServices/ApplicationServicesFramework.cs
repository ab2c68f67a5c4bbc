// Stand-in for Monobjc.ApplicationServices (Quartz/Core Graphics bindings): the files only import the
// namespace; CGFloat lives in namespace Monobjc.
namespace Monobjc.ApplicationServices
{
	public static class ApplicationServicesFramework
	{
	}
}
