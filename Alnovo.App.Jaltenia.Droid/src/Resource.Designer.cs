#pragma warning disable 1591

namespace Alnovo.App.Jaltenia.Droid {
	
	
	/// <summary>
	///  Class containing all references to resources for this project.
	/// </summary>
	public partial class Resource {
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0b0000
			public const int splash = 2131427328;
			
			private Layout() {
			}
		}
		
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		
		public partial class Styleable {
            private Styleable() {
            }
        }
		
		public partial class Xml {
			
			// aapt resource value: 0x7f110000
			public const int image_share_filepaths = 2131951616;
			
			// aapt resource value: 0x7f110001
			public const int standalone_badge = 2131951617;
			
			// aapt resource value: 0x7f110002
			public const int standalone_badge_gravity_bottom_end = 2131951618;
			
			// aapt resource value: 0x7f110003
			public const int standalone_badge_gravity_bottom_start = 2131951619;
			
			// aapt resource value: 0x7f110004
			public const int standalone_badge_gravity_top_start = 2131951620;
			
			// aapt resource value: 0x7f110005
			public const int standalone_badge_offset = 2131951621;
			
			// aapt resource value: 0x7f110006
			public const int xamarin_essentials_fileprovider_file_paths = 2131951622;
			
			static Xml() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
