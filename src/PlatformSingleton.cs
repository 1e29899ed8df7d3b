/*
 * Lazily creates a shared Platform on the first call and returns that instance afterwards.
 */
using EastmanKodakCompany.EasyShare;

namespace EasyshareWrapper
{
	internal class PlatformSingleton
	{
		private static readonly object _sync = new object();

		protected static Platform _instance;

		public static Platform Instance()
		{
			if (_instance == null)
			{
				lock (_sync)
				{
					// Checked again under the lock so that racing first callers construct only one
					// Platform.
					if (_instance == null)
					{
						_instance = new Platform();
					}
				}
			}
			return _instance;
		}
	}
}
