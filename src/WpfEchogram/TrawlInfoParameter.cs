// The project's own TrawlInfoParameter, missing from the first commit; written from
// its callers, TrawlInfo.cs and its subclass TrawlLineParameter.cs.
using System;
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// One value of a fishing gear sensor (for example the distance to the trawl or the trawl
    /// opening), read from "FishingGearManager/&lt;sensor&gt;/&lt;value&gt;/Value". TrawlLineParameter
    /// builds on it to draw sensor depths as lines on the echogram; this base draws nothing.
    /// </summary>
    internal class TrawlInfoParameter
    {
        protected ParameterProxySet parameterSet;
        /// <summary>Quality of the sensor value; read by TrawlLineParameter, which subscribes it.</summary>
        protected IntParameterProxy qualityValue = new IntParameterProxy();
        protected DoubleParameterProxy sensorValue = new DoubleParameterProxy();
        /// <summary>Name of the sensor component under FishingGearManager.</summary>
        protected string sensorID;
        /// <summary>Name of the sensor's value component.</summary>
        protected string sensorValueName;
        protected EchogramView parentView;
        protected bool showTrawl;

        /// <summary>
        /// Subscribes the value of the sensor component id whose value component is component.
        /// </summary>
        internal TrawlInfoParameter(string id, IComponentInfo component, IParameterServerDN srv)
        {
            sensorID = id;
            sensorValueName = component != null ? component.Name : string.Empty;
            parameterSet = new ParameterProxySet(srv);
            InitializeParameters();
        }

        /// <summary>Latest value of the sensor.</summary>
        internal double CurrentValue
        {
            get { return sensorValue.GetValue(); }
        }

        /// <summary>Echogram the parameter draws on; set when it is known.</summary>
        internal EchogramView ParentView
        {
            set { parentView = value; }
        }

        /// <summary>Whether trawl lines are shown.</summary>
        internal virtual bool ShowTrawl
        {
            set { showTrawl = value; }
        }

        /// <summary>
        /// Adds the sensor value to the set and subscribes the set; subclasses add their own
        /// proxies first and then call this.
        /// </summary>
        protected virtual void InitializeParameters()
        {
            parameterSet.Add(sensorValue.Initialize("FishingGearManager/" + sensorID + "/" + sensorValueName + "/Value"));
            sensorValue.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(sensorValue_ValueChangeEvent);
            parameterSet.Subscribe("Local");
        }

        /// <summary>A new sensor value; the base keeps it only as CurrentValue.</summary>
        protected virtual void sensorValue_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
        }

        /// <summary>Draws the parameter again on a new echogram; the base only remembers the view.</summary>
        internal virtual void Redraw(EchogramView echogramView)
        {
            parentView = echogramView;
        }

        /// <summary>Scrolls what the parameter has drawn; the base draws nothing.</summary>
        internal virtual void Scroll(double scrollWidth)
        {
        }

        /// <summary>Ends the subscription of the sensor values.</summary>
        internal virtual void Close()
        {
            sensorValue.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(sensorValue_ValueChangeEvent);
            if (parameterSet != null)
            {
                parameterSet.Unsubscribe();
                parameterSet.Terminate();
                parameterSet = null;
            }
        }

        /// <summary>
        /// Line points for pings startPing &lt;= ping &lt; stopPing; the base has no line, so the
        /// lists are empty and the result is false.
        /// </summary>
        internal virtual bool GetTrawlSegments(long startPing, long stopPing, out int color, out SortedList<long, double> uLine, out SortedList<long, double> lLine)
        {
            color = 0;
            uLine = new SortedList<long, double>();
            lLine = new SortedList<long, double>();
            return false;
        }
    }
}
