// Stand-in for the maker's options (licence) interfaces, which cannot be had.
namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>A component that shows licensed options: told to check them again when they change.</summary>
    public interface IOptionProvider
    {
        void VerifyOptionState();
    }

    /// <summary>The host's licensed options.</summary>
    public interface IOptionsManager
    {
        bool RequestOptionState(string option);
        void RegisterOptionProvider(IOptionProvider provider);
        void UnRegisterOptionProvider(IOptionProvider provider);
        string MarketSegment { get; }
    }
}
