// Stand-in for the platform assembly, which is not to be had: a plain Platform for
// PlatformSingleton to construct.
namespace EastmanKodakCompany.EasyShare
{
	public class Platform
	{
	}
}
