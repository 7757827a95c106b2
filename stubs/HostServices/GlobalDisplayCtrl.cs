// Stand-in for the host's global display control, which is part of the host and not here: its
// only unit is the colour palette ("Palette").
using Lornevia.CommonAndInterfaces.Interop.GlobalDisplay;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class GlobalDisplayCtrl : IGlobalDisplayCtrl
    {
        private readonly IPaletteManager palette;

        public GlobalDisplayCtrl(IPaletteManager paletteManager)
        {
            palette = paletteManager;
        }

        public void GetUnitPtr(string unitName, out object unit)
        {
            unit = unitName == "Palette" ? palette : null;
        }
    }
}
