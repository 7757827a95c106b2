// Stand-in for the host's top-bar value list, which is part of the host and not here: it keeps
// the registered items by their registration name.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.MenuManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class TopBarValues : ITopBarValues
    {
        private readonly Dictionary<string, TopValueItem> items = new Dictionary<string, TopValueItem>();

        public IReadOnlyDictionary<string, TopValueItem> RegisteredItems
        {
            get { return items; }
        }

        public void RegisterItem(TopValueItem item)
        {
            if (item != null)
                items[item.Name] = item;
        }

        /// <summary>Removes the item when it is the one registered under its name.</summary>
        public void UnRegisterItem(TopValueItem item)
        {
            TopValueItem registered;
            if (item != null && items.TryGetValue(item.Name, out registered) && registered == item)
                items.Remove(item.Name);
        }
    }
}
