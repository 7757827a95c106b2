// Stand-in for the maker's processing-management interfaces (Interop.ProcessingManagement),
// which cannot be had: only the members that EchoSounderViews calls or implements.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.ProcessingManagement
{
    /// <summary>Receives the data of the processed-data subscriptions it has opened.</summary>
    public interface IProcessedDataSubscriber
    {
        /// <summary>One packet of a subscription: lCookie names the subscription, pBuf holds nBufLength bytes.</summary>
        void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf);
    }

    /// <summary>
    /// Hands out processed data ("Echogram,ChannelID=…", "Bottomdetection,ChannelID=…") as
    /// subscriptions, each named by a cookie.
    /// </summary>
    public interface IProcessedDataPublisher
    {
        /// <summary>
        /// Opens a subscription for the query; the subscriber gets its packets through
        /// NotifyDataChanged. The new subscription's cookie is written to cookie.
        /// </summary>
        void OpenSubscription(string query, IProcessedDataSubscriber subscriber, ref int cookie);

        /// <summary>Changes settings of an open subscription ("Range=100.00,RangeStart=0.00").</summary>
        void ChangeDataSubscription(int cookie, string change);

        /// <summary>Closes the subscription; no more packets are sent for the cookie.</summary>
        void CloseDataSubscription(int cookie);
    }

    /// <summary>The host's processing manager for echo sounder channels; it publishes the processed data.</summary>
    public interface IProcessingManager : IProcessedDataPublisher
    {
    }

    /// <summary>The host's processing manager for sonar channels; it publishes the processed data.</summary>
    public interface ISonarProcessingMgr : IProcessedDataPublisher
    {
    }
}
