// Generated declarations of the app's resource class beside the Resource.*designer.cs fragments: the
// ids of Resources/layout/main.xml and its @+id/webview (numbered as aapt numbers these resources), and
// the styleable arrays that Resource.UpdateIdValues.designer.cs hands to the library (sized by its index fields).
#pragma warning disable 1591

[assembly: global::Android.Runtime.ResourceDesignerAttribute("UserInterface.MD.Resource", IsApplication = true)]

namespace UserInterface.MD {
    public partial class Resource {
        public partial class Layout {
            /// <summary>
            /// A const is copied into every assembly that reads it at compile time, so a changed
            /// value reaches those readers only once they are rebuilt.
            /// </summary>
            public const int main = 2130837504;
        }

        public partial class Id {
            /// <summary>
            /// Like Layout.main, this id is a const inlined into the code that uses it, so both
            /// must be built together.
            /// </summary>
            public const int webview = 2130903040;
        }

        public partial class Styleable {
            /// <summary>
            /// Each styleable array starts with every element at zero, and only its length is fixed
            /// here. The field is neither const nor readonly, so its elements, or the array itself,
            /// can be replaced at run time.
            /// </summary>
            public static int[] ActionBar = new int[29];
            public static int[] ActionBarLayout = new int[1];
            public static int[] ActionMenuItemView = new int[1];
            /// <summary>
            /// Zero-length array: it holds no entry, and any index into it throws
            /// IndexOutOfRangeException.
            /// </summary>
            public static int[] ActionMenuView = new int[0];
            public static int[] ActionMode = new int[6];
            public static int[] ActivityChooserView = new int[2];
            public static int[] AlertDialog = new int[8];
            public static int[] AnimatedStateListDrawableCompat = new int[6];
            public static int[] AnimatedStateListDrawableItem = new int[2];
            public static int[] AnimatedStateListDrawableTransition = new int[4];
            public static int[] AppCompatImageView = new int[4];
            public static int[] AppCompatSeekBar = new int[4];
            public static int[] AppCompatTextHelper = new int[7];
            public static int[] AppCompatTextView = new int[11];
            /// <summary>
            /// The largest array here, with 121 elements, so valid indexes run from 0 to 120.
            /// </summary>
            public static int[] AppCompatTheme = new int[121];
            public static int[] ButtonBarLayout = new int[1];
            public static int[] ColorStateListItem = new int[3];
            public static int[] CompoundButton = new int[3];
            public static int[] CoordinatorLayout = new int[2];
            /// <summary>
            /// Arrays named Outer_Layout, like this one, are separate from the array named Outer
            /// and have their own length.
            /// </summary>
            public static int[] CoordinatorLayout_Layout = new int[7];
            public static int[] DrawerArrowToggle = new int[8];
            public static int[] FontFamily = new int[6];
            public static int[] FontFamilyFont = new int[10];
            public static int[] GradientColor = new int[12];
            public static int[] GradientColorItem = new int[2];
            public static int[] LinearLayoutCompat = new int[9];
            public static int[] LinearLayoutCompat_Layout = new int[4];
            public static int[] ListPopupWindow = new int[2];
            public static int[] MenuGroup = new int[6];
            public static int[] MenuItem = new int[23];
            public static int[] MenuView = new int[9];
            public static int[] PopupWindow = new int[3];
            public static int[] PopupWindowBackgroundState = new int[1];
            public static int[] RecycleListView = new int[2];
            public static int[] SearchView = new int[17];
            public static int[] Spinner = new int[5];
            public static int[] StateListDrawable = new int[6];
            public static int[] StateListDrawableItem = new int[1];
            public static int[] SwitchCompat = new int[14];
            public static int[] TextAppearance = new int[13];
            public static int[] Toolbar = new int[29];
            /// <summary>
            /// Indexes must stay below the array's length; View has 5 elements, so reading index 5
            /// or more throws.
            /// </summary>
            public static int[] View = new int[5];
            public static int[] ViewBackgroundHelper = new int[3];
            /// <summary>
            /// All arrays are created by the class's static initialization, by the first access to
            /// any Styleable field.
            /// </summary>
            public static int[] ViewStubCompat = new int[3];
        }
    }
}
