// Stand-in for the host's history storer, which is part of the host and not here: it keeps its
// clients and, when asked, takes their next history image and keeps the latest one.
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class HistoryStorer : IHistoryStorer
    {
        private readonly List<IHistoryProvider> clients = new List<IHistoryProvider>();

        /// <summary>The latest image stored, or null.</summary>
        public BitmapFrame LastImage { get; private set; }

        public void AddClient(IHistoryProvider client)
        {
            if (client != null && !clients.Contains(client))
                clients.Add(client);
        }

        public void RemoveClient(IHistoryProvider client)
        {
            clients.Remove(client);
        }

        public bool NewImage(IHistoryProvider client)
        {
            bool stored = false;
            IHistoryProvider[] providers = client != null ? new[] { client } : clients.ToArray();
            foreach (IHistoryProvider provider in providers)
            {
                BitmapFrame image = provider.NextImage();
                if (image != null)
                {
                    LastImage = image;
                    stored = true;
                }
            }
            return stored;
        }
    }
}
