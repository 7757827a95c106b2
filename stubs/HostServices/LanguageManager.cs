// Stand-in for the host's language manager, which is part of the host and not here: it knows
// plain English texts for the keys the views ask, and answers the key itself for any other.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class LanguageManager : ILanguageManager
    {
        private readonly List<ILanguageUser> users = new List<ILanguageUser>();

        /// <summary>English texts by "section/key".</summary>
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { "Channel/Depth", "Depth" },
            { "BiomassError/MissingLog", "Missing log" },
            { "BiomassError/DistanceShort", "Distance too short" },
            { "BiomassError/NoBottomDetection", "No bottom detection" },
            { "BiomassError/NoLicense", "No licence for biomass calculation." },
            { "BiomassError/NoTarget", "Target zoom biomass not supported." },
        };

        public void Advice(ILanguageUser user)
        {
            if (user != null && !users.Contains(user))
                users.Add(user);
        }

        public void UnAdvice(ILanguageUser user)
        {
            users.Remove(user);
        }

        public string GetString(string section, string key)
        {
            string text;
            return texts.TryGetValue(section + "/" + key, out text) ? text : key;
        }
    }
}
