/*
 * Collects the trawl sensors published by a fishing gear manager and turns them into line
 * parameters drawn on an echogram, plus helper parameters for measured distance to trawl and trawl
 * opening. The constructor subscribes to the manager's SensorList value and runs the change
 * handler once with the value returned. Each later change rescans the manager's children, adds
 * entries not yet seen, makes sure one line shows the opening and picks the main line. Visibility,
 * redraw, scroll, close and segment requests are passed on to the entries in parameterList.
 * Distance and opening fall back to locally subscribed manual values, and the main line reports
 * its depth through NewDepth, which raises OnNewMainDepth.
 */
#region using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Security.Permissions;

using COLORREF			= Lornevia.CommonAndInterfaces.Interop.Parameter2.COLORREF;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using IParameterProviderDN	= Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterProviderDN;
using Parameter				= Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy;
using ParameterSet			= Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxySet;
using IntParameter			= Lornevia.CommonAndInterfaces.Utility.Parameter.User.IntParameterProxy;
using DoubleParameter		= Lornevia.CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy;
using BoolParameter			= Lornevia.CommonAndInterfaces.Utility.Parameter.User.BoolParameterProxy;
using HyperTextParameter	= Lornevia.CommonAndInterfaces.Utility.Parameter.User.HyperTextParameterProxy;
using PatternType			= Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChildPatternType;
using ValueChangeEventArgs	= Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs;
using AttribChangeEventArgs	= Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.AttribChangeEventArgs;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
#endregion

namespace Lornevia.EchoSounderViews.WpfEchogram {
	/// <summary>
	/// Container for trawl information.
	/// </summary>
	internal class TrawlInfo: IParameterSubscriber2 {
		/// <summary>
		/// Counts attribute notifications that arrive for the SensorList subscription.
		/// </summary>
		private int attrCount;
		private IParameterProviderDN fishingGearMgr;
		private EchogramView parent;
		private IParameterServerDN parameterServer;
		private ParameterSet parameterSet;
		private TrawlInfoParameter distance2Trawl;
		private TrawlInfoParameter trawlOpening;
		private TrawlLineParameter mainTrawlLine;
		/// <summary>
		/// Keyed by sensor name for ITI sensors, or by description plus the last two characters of
		/// the component name. Because it is a SortedList, every loop here runs in key order, so
		/// "first" always means first by key.
		/// </summary>
		private SortedList<string, TrawlInfoParameter> parameterList = new SortedList<string, TrawlInfoParameter>();
		private BoolParameter distanceManual = new BoolParameter();
		private DoubleParameter manualDistance = new DoubleParameter();
		private BoolParameter openingManual = new BoolParameter();
		private DoubleParameter manualOpening = new DoubleParameter();
		/// <summary>
		/// Each new line takes the current value and then increments it, so lines are numbered 1,
		/// 2, 3 in the order they are found, and the number selects the line's trend colour.
		/// </summary>
		private int lineCount = 1;
		private int sensorListCookie;
		private bool showTrawl = false;

		// Constructor
		internal TrawlInfo(IParameterProviderDN _fishingGearMgr, object srv, EchogramView _echogramView) {
			int result = -20;
			fishingGearMgr = _fishingGearMgr;
			parent = _echogramView;
			parameterServer = srv as IParameterServerDN;
			parameterSet = new ParameterSet(parameterServer);
			if (fishingGearMgr != null) {
				object param;
				// The returned cookie identifies SensorList notifications in both handlers. On
				// success, the handler is called directly with the initial value, so sensors
				// already present are listed without waiting for a change.
				fishingGearMgr.SubscribeEx1_r("SensorList", this, out sensorListCookie, out param, out result);
				if (result >= 0)
					NotifyValueChanged(sensorListCookie, param, 0, null);
			}

			// These four local values back the manual fallback used by Distance2Trawl and
			// TrawlOpening; they start receiving values once Subscribe("Local") below runs.
			parameterSet.Add(distanceManual.Initialize("FishingGearManager/Distance2TrawlManual"));
			parameterSet.Add(manualDistance.Initialize("FishingGearManager/ManualDistance2Trawl"));

			parameterSet.Add(openingManual.Initialize("FishingGearManager/TrawlOpeningManual"));
			parameterSet.Add(manualOpening.Initialize("FishingGearManager/ManualTrawlOpening"));

			parameterSet.Subscribe("Local");
		}

		// Close parameters
		internal void Close() {
			if (fishingGearMgr != null) {
				int result = -20;
				// The cookie is cleared only when the manager accepts the close; the local set and
				// all entries are closed afterwards either way.
				fishingGearMgr.CloseSubscriptionEx_r("SensorList", sensorListCookie, out result);
				if (result >= 0)
					sensorListCookie = 0;
			}
			parameterSet.Unsubscribe();
			foreach (TrawlInfoParameter p in parameterList.Values) {
				p.Close();
			}
		}

		/// <summary>
		/// New echogram added to view - Redraw trawl
		/// </summary>
		/// <param name="echogramView"></param>
		internal void RedrawTrawl(EchogramView echogramView) {
			// Set parent - if missing (may happen on start-up)
			if (parent == null) parent = echogramView;
			// Redraw lines
			foreach (TrawlInfoParameter p in parameterList.Values) {
				// Each entry rebuilds its drawing for the given view.
				p.Redraw(echogramView);
			}
		}

		/// <summary>
		/// Scroll trawl
		/// </summary>
		/// <param name="scrollWidth"></param>
		internal void ScrollTrawl(double scrollWidth) {
			foreach (TrawlInfoParameter p in parameterList.Values) {
				// The same scroll width is passed unchanged to every entry.
				p.Scroll(scrollWidth);
			}
		}

		#region IParameterSubscriber2 Members

		public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam) {
			// Notifications with any other cookie are ignored here and in NotifyValueChanged.
			if (lCookie == sensorListCookie) 
				attrCount++;
		}


		public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam) {
            if (lCookie == sensorListCookie)
            {
                // Run through all sensors - add these that have "height" or "depth"
                IEnumerable children = ((IComponentInfo)fishingGearMgr).Children;
                if (children != null)
                {
                    foreach (IParameterProviderDN child in children)
                    {
                        int result = -20;
                        object val = null;
                        // Children whose SensorName can't be read are skipped.
                        child.GetParameter_r("SensorName", out val, out result);
                        if (result >= 0)
                        {
                            string sensor = (string)val;
                            if (sensor.Contains("ITI"))
                            {
                                // ITI - TrawlDepth0..
                                string displayName = ((IComponentInfo)child).Name;
                                // Every child of an ITI component is tried under the same sensor
                                // key, so only the first child creates an entry and the check
                                // below skips the rest.
                                foreach (IComponentInfo p in ((IComponentInfo)child).Children)
                                {
                                    if (!parameterList.Keys.Contains(sensor))
                                    {
                                        // An ITI name containing Depth or Height becomes a drawn
                                        // line. Any other name becomes a helper, and the first
                                        // helpers whose names contain "True range" or "Opening"
                                        // become the measured distance and opening sources.
                                        if (sensor.Contains("Depth") || sensor.Contains("Height"))
                                        {
                                            // Create line...
                                            parameterList.Add(sensor, new TrawlLineParameter(displayName, p, parameterServer, sensor, lineCount++, this));
                                        }
                                        else
                                        {
                                            // create helper parameter
                                            parameterList.Add(sensor, new TrawlInfoParameter(displayName, p, parameterServer));
                                            // Check ITI trawl opening and distance to trawl
                                            if (distance2Trawl == null && sensor.Contains("True range")) distance2Trawl = parameterList[sensor];
                                            if (trawlOpening == null && sensor.Contains("Opening")) trawlOpening = parameterList[sensor];
                                        }
                                        // Show/don't show trawl
                                        parameterList[sensor].ShowTrawl = ShowTrawl;
                                    }
                                }
                            }
                            else
                            {
                                // Normal measuring sensor.. add those with "_D" or "_H" - named to list
                                string displayName = ((IComponentInfo)child).Name;
                                foreach (IComponentInfo p in ((IComponentInfo)child).Children)
                                {
                                    if (p.Name.Contains("_H") || p.Name.Contains("_D"))
                                    {
                                        // The key joins the child's description with the last two
                                        // characters of the component name. For example,
                                        // description Depth on a component named Sensor01 gives
                                        // Depth01, so equal descriptions on different components
                                        // stay apart.
                                        string sensorname = p.Description + displayName.Substring(displayName.Length - 2, 2);
                                        // Existing keys are skipped, so a repeated SensorList
                                        // notification adds nothing twice and existing lines keep
                                        // their numbers.
                                        if (!parameterList.Keys.Contains(sensorname))
                                        {
                                            parameterList.Add(sensorname, new TrawlLineParameter(displayName, p, parameterServer, sensorname, lineCount++, this));
                                            // Only entries created in this branch are given the
                                            // parent view here.
                                            if (parent != null) parameterList[sensorname].ParentView = parent;
                                            // Show/don't show trawl
                                            parameterList[sensorname].ShowTrawl = ShowTrawl;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Set "one" opening line visible
                bool foundOpening = false;
                // If no line shows an opening yet, the first line in key order is made to show it.
                foreach (TrawlInfoParameter param in parameterList.Values)
                {
                    if (param is TrawlLineParameter)
                    {
                        if (((TrawlLineParameter)param).DisplayOpening)
                        {
                            foundOpening = true;
                            break;
                        }
                    }
                }
                if (!foundOpening)
                {
                    foreach (TrawlInfoParameter param in parameterList.Values)
                    {
                        if (param is TrawlLineParameter)
                        {
                            ((TrawlLineParameter)param).DisplayOpening = true;
                            break;
                        }
                    }
                }
                // Set main depth;
                SetMain();
            }
		}
		#endregion

		/// <summary>
		/// Set new main depth
		/// </summary>
		private void SetMain() {
			// Every line is reset, and mainTrawlLine is cleared before the search.
			bool oneMain = false;
			// Reset any old main-depth
			foreach (TrawlInfoParameter param in parameterList.Values) {
				if (param is TrawlLineParameter) {
					((TrawlLineParameter)param).MainDepth = false;
					mainTrawlLine = null;
				}
			}
			// Search for "main0" or "Height0"
			foreach (TrawlInfoParameter param in parameterList.Values) {
				if (param is TrawlLineParameter) {
					// A line whose display name contains Height0 wins; otherwise the first line by
					// key becomes main. Whenever at least one line exists, exactly one ends with
					// MainDepth set and mainTrawlLine points to it.
					if (((TrawlLineParameter)param).DisplayName != null && ((TrawlLineParameter)param).DisplayName.Contains("Height0")) {
						oneMain = true;
						((TrawlLineParameter)param).MainDepth = true;
						mainTrawlLine = (TrawlLineParameter)param;
						break;
					}
				}
			}
			if (!oneMain) {
				// Set first line to main
				foreach (TrawlInfoParameter param in parameterList.Values) {
					if (param is TrawlLineParameter) {
						((TrawlLineParameter)param).MainDepth = true;
						mainTrawlLine = (TrawlLineParameter)param;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Update parameterlist - so that trawl will only be visible when visible in view-properties.
		/// </summary>
		internal bool ShowTrawl {
			get { return showTrawl; }
			set { 
				// Every entry gets the new value before any redraw. Redrawing happens only when
				// turning the display on, and entries added later copy the stored flag.
				foreach (TrawlInfoParameter line in parameterList.Values) {
					line.ShowTrawl = value;
				}
				if (value)
					RedrawTrawl(parent);
				showTrawl = value;
			}
		}
		/// <summary>
		/// Get segments of trawl to illustrate on bottom chaser.
		/// </summary>
		/// <param name="startPing"></param>
		/// <param name="stopPing"></param>
		/// <param name="segments"></param>
		internal void GetTrawlSegments(long startPing, long stopPing, out List<TrawlLineSegment> segments) {
			// The list is always new and may be empty; an entry adds a segment only when its own
			// GetTrawlSegments reports points in the range.
			segments = new List<TrawlLineSegment>();

			foreach (TrawlInfoParameter line in parameterList.Values) {
				int color = 0;
				SortedList<long, double> uLine;
				SortedList<long, double> lLine;
				bool ok = line.GetTrawlSegments(startPing, stopPing, out color, out uLine, out lLine);
				if (ok) {
					bool displayOpening = false;
					// Helper entries never show an opening, so their segments carry false.
					if (line is TrawlLineParameter) displayOpening = ((TrawlLineParameter)line).DisplayOpening;
					segments.Add(new TrawlLineSegment(color, uLine, lLine, displayOpening));
				}
			}
		}

		/// <summary>
		/// Distance to trawl - used by parameter-set - set manual if parameter not found.
		/// </summary>
		internal double Distance2Trawl {
			get {
				// The measured value is used when a helper was found and the manual flag is off.
				// For example, measured 350 with the flag off gives 350; with the flag on, it
				// gives the manual value. The setter only writes the manual value.
				if (distance2Trawl != null && !distanceManual.GetValue())
					return distance2Trawl.CurrentValue;
				return manualDistance.GetValue();
			}
			set {
				manualDistance.SetValue(value);
			}
		}
		/// <summary>
		/// Trawl opening.
		/// </summary>
		internal double TrawlOpening {
			get {
				// Same rule as Distance2Trawl, using the opening helper and the manual opening
				// values.
				if (trawlOpening != null && !openingManual.GetValue())
					return trawlOpening.CurrentValue;
				return manualOpening.GetValue();
			}
			set {
				manualOpening.SetValue(value);
			}
		}

		/// <summary>
		/// New main depth - notify others.
		/// </summary>
		/// <param name="depth"></param>
		internal delegate void NewMainDepth(double depth);
		internal event NewMainDepth OnNewMainDepth;
		/// <summary>
		/// A line with MainDepth set calls this each time it accepts a point; when there are no
		/// subscribers, the depth is dropped.
		/// </summary>
		internal void NewDepth(double depth) {
			if (OnNewMainDepth != null) {
				OnNewMainDepth(depth);
			}
		}
	}
}
