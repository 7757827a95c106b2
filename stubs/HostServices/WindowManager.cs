// Stand-in for the host's window manager, which is part of the host and not here: it only has the
// top bar that views offer their values to.
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class WindowManager : IWindowManager
    {
        private readonly TopBar topBar = new TopBar();

        public ITopBar TopBar
        {
            get { return topBar; }
        }
    }
}
