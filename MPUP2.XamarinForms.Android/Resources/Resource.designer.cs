#pragma warning disable 1591
//------------------------------------------------------------------------------
// The Android resource ids of Resources/, kept as the Xamarin.Android build keeps them.
//------------------------------------------------------------------------------

namespace MPUP2.XamarinForms.Droid
{
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource
	{
		
		public partial class Mipmap
		{
			
			// aapt resource value: 0x7F0D0000
			public const int ic_notification = 2131558400;
			
			// aapt resource value: 0x7F0D0001
			public const int ic_stop = 2131558401;
			
			private Mipmap()
			{
			}
		}
		
		public partial class Style
		{
			
			// aapt resource value: 0x7F100000
			public const int AppTheme_SplashScreen = 2131755008;
			
			// aapt resource value: 0x7F100001
			public const int MainTheme = 2131755009;
			
			private Style()
			{
			}
		}
	}
}
#pragma warning restore 1591
