#pragma warning disable 1591

namespace Dorbelia.Droid
{
	public partial class Resource
	{
		
		public partial class Drawable
		{
			
			// aapt id: 0x7F070020
			public const int entry_line = 2131165216;
			
			// aapt id: 0x7F07003A
			public const int launcher = 2131165242;
			
			private Drawable()
			{
			}
		}
		
		public partial class Style
		{
			
			// aapt id: 0x7F0E0000
			public const int splashscreen = 2131623936;
			
			private Style()
			{
			}
		}
	}
}
