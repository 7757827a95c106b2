// Stand-in for the host's top bar, which is part of the host and not here: it only holds the
// values that components register.
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class TopBar : ITopBar
    {
        private readonly TopBarValues values = new TopBarValues();

        public ITopBarValues TopBarValues
        {
            get { return values; }
        }
    }
}
