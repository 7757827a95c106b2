// Stand-in for the maker's language and skin interfaces, which cannot be had: only the members
// that EchoSounderViews calls or implements.
using System;

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>Told when the user interface language changes.</summary>
    public interface ILanguageUser
    {
        /// <summary>The language changed; sender is the ILanguageManager.</summary>
        void OnLanguageChanged(object sender, EventArgs e);
    }

    /// <summary>The host's translations of user interface strings.</summary>
    public interface ILanguageManager
    {
        /// <summary>Adds a user; it is told of every later language change.</summary>
        void Advice(ILanguageUser user);

        /// <summary>Removes a user.</summary>
        void UnAdvice(ILanguageUser user);

        /// <summary>The string of the key in the section ("Channel", "Depth") in the current language.</summary>
        string GetString(string section, string key);
    }

    /// <summary>Told when the skin (colours, brushes, cursors) changes.</summary>
    public interface ISkinUser
    {
        /// <summary>Called once by the skin manager when the user is advised.</summary>
        void InitializeSkin(ISkinManager skinManager);

        /// <summary>The skin changed; sender is the ISkinManager.</summary>
        void OnSkinChanged(object sender, EventArgs e);
    }

    /// <summary>The host's skins.</summary>
    public interface ISkinManager
    {
        /// <summary>Adds a user; it is told of every later skin change.</summary>
        void Advice(ISkinUser user);
    }
}
