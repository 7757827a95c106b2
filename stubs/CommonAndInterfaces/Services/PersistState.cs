// Stand-in for the maker's state-persistence interfaces (Interop.PersistState), which cannot be
// had: only the members that EchoSounderViews calls or implements.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.PersistState
{
    /// <summary>A component whose settings the host saves and restores.</summary>
    public interface IPersistStateDN
    {
        /// <summary>Reads the settings from the state storage pUnkStateContext; result 0 on success.</summary>
        void LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result);

        /// <summary>Writes the settings to the state storage pUnkStateContext; result 0 on success.</summary>
        void SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result);
    }

    /// <summary>Keeps a component's whole state as a string, by state type.</summary>
    public interface IPersistState
    {
        int GetStateAll(int type, out string arrayStr);

        int SetStateAll(int type, string arrayStr);

        int ClearState(int type);
    }

    /// <summary>The history of saved states.</summary>
    public interface IPersistOverview
    {
        /// <summary>Sets or clears the history mark.</summary>
        int HistoryMark(bool mark);
    }
}
