#pragma warning disable 1591

namespace Alnovo.App.Prinevo.Droid {
	
	
	public partial class Resource {

		public partial class Styleable {
			
			private Styleable() {
			}
		}
		
		public partial class Color {
			
			public const int colorPrimaryDark = 2131034113;
			
			private Color() {
			}
		}
		
		public partial class Drawable {
			
			public const int tabicon_PolicyDocuments = 2131165184;
			
			private Drawable() {
			}
		}
		
		public partial class Layout {
			
			public const int activity_splash = 2131427328;
			
			private Layout() {
			}
		}
		
		public partial class Style {
			
			public const int MainThemeDark = 2131689472;
			
			public const int MainThemeLight = 2131689473;
			
			private Style() {
			}
		}
		
		public class Xml {
			
			public const int image_share_filepaths = 2131820544;
			
			public const int standalone_badge = 2131820545;
			
			public const int standalone_badge_gravity_bottom_end = 2131820546;
			
			public const int standalone_badge_gravity_bottom_start = 2131820547;
			
			public const int standalone_badge_gravity_top_start = 2131820548;
			
			public const int standalone_badge_offset = 2131820549;
			
			public const int xamarin_essentials_fileprovider_file_paths = 2131820550;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
