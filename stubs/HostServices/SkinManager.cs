// Stand-in for the host's skin manager, which is part of the host and not here: it has one skin,
// hands it to each user when it is advised, and keeps the users.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class SkinManager : ISkinManager
    {
        private readonly List<ISkinUser> users = new List<ISkinUser>();

        public void Advice(ISkinUser user)
        {
            if (user == null || users.Contains(user))
                return;
            users.Add(user);
            user.InitializeSkin(this);
        }
    }
}
