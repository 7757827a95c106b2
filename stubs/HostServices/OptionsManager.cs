// Stand-in for the host's options (licence) manager, which is part of the host and not here: it
// refuses every option, so the licensed options stay off.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class OptionsManager : IOptionsManager
    {
        private readonly List<IOptionProvider> providers = new List<IOptionProvider>();

        public OptionsManager()
        {
            MarketSegment = "Fishery";
        }

        public string MarketSegment { get; set; }

        public bool RequestOptionState(string option)
        {
            return false;
        }

        public void RegisterOptionProvider(IOptionProvider provider)
        {
            providers.Add(provider);
            provider.VerifyOptionState();
        }

        public void UnRegisterOptionProvider(IOptionProvider provider)
        {
            providers.Remove(provider);
        }
    }
}
