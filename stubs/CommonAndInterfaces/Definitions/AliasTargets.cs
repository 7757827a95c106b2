// Stand-ins for maker types that EchoSounderViews names only in using aliases
// (EchogramView.4.xaml.cs:44, 47, 50; TrawlLineParameter.cs:35), which cannot be had. No member
// of them is used, so they have none.
namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>Byte formatting of bottom-chaser commands (alias BCManFormatter).</summary>
    public static class BottomChaserByteManipulation
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.BottomChaser
{
    /// <summary>Registration state of a bottom chaser (alias RegState).</summary>
    public class RegistrationInformation
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Localisation
{
    /// <summary>The cultures used to format numbers.</summary>
    public static class FormatCultures
    {
    }
}

namespace WindowManager
{
    /// <summary>Message state of the window manager.</summary>
    public static class MsgState
    {
        /// <summary>Level of a logged message (alias LevelType).</summary>
        public enum LogLevelType
        {
        }
    }
}
