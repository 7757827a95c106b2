#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;

using COLORREF = Lornevia.CommonAndInterfaces.Interop.Parameter2.COLORREF;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Parameter = Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy;
using ParameterSet = Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxySet;
using IntParameter = Lornevia.CommonAndInterfaces.Utility.Parameter.User.IntParameterProxy;
using DoubleParameter = Lornevia.CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy;
using BoolParameter = Lornevia.CommonAndInterfaces.Utility.Parameter.User.BoolParameterProxy;
using HyperTextParameter = Lornevia.CommonAndInterfaces.Utility.Parameter.User.HyperTextParameterProxy;
using PatternType = Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChildPatternType;
using ValueChangeEventArgs = Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs;
using AttribChangeEventArgs = Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.AttribChangeEventArgs;
using Lornevia.CommonAndInterfaces.Utility.Logging;

using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

using System.Diagnostics.CodeAnalysis;
#endregion

namespace Lornevia.EchoSounderViews.WpfEchogram {
	/// <summary>
	/// Sensor parameter. Indefisjal data confines..
	/// </summary>
	internal class TrawlLineParameter: TrawlInfoParameter {
		/// <summary>
		/// Owning TrawlInfo; supplies distance to trawl and trawl opening, and receives the main
		/// depth through NewDepth.
		/// </summary>
		private TrawlInfo parent;
		private ScrollLine myLine;		// Line in Echogram
		private ScrollLine openingLine;	// Bottom Gear line
		/// <summary>
		/// Ping number to depth of the main line, kept sorted by ping. It is cut back to 900
		/// entries once it passes 1000, so Redraw and GetTrawlSegments only reach back that far.
		/// </summary>
		private System.Collections.Generic.SortedList<long, double> lineHistory = new System.Collections.Generic.SortedList<long, double>();
		/// <summary>
		/// Ping number to depth of the opening (bottom gear) line, with the same 1000/900 trimming
		/// as lineHistory.
		/// </summary>
		private System.Collections.Generic.SortedList<long, double> openingLineHistory = new System.Collections.Generic.SortedList<long, double>();
		private string displayName;
		private int lineNumber = 1;
		private bool heightType;
		private bool bottomEchogram;

		private ulong valueTime;
		private ulong qualityTime;

		/// <summary>
		/// Constructor for new TrawlLine parameter.
		/// </summary>
		/// <param name="id">Id of Parameter.</param>
		/// <param name="component">Sensor ComponentInfo</param>
		/// <param name="srv">Parameter Server</param>
		/// <param name="_displayName">Display name of Sensor</param>
		/// <param name="_lineNumber">Number of trawlInformation - gives color.</param>
		internal TrawlLineParameter(string id, IComponentInfo component, IParameterServerDN srv, string _displayName, int _lineNumber, TrawlInfo _parent)
		  : base(id, component, srv) {
			// Set name
			displayName = _displayName;
			// Any display name containing "Height" marks a height-above-bottom sensor. Such a
			// sensor always shows the opening line.
			if (displayName != null && displayName.Contains("Height")) heightType = true;
			// Set line number, which gives the color
			lineNumber = _lineNumber;
			parent = _parent;
			if (heightType) DisplayOpening = true;
		}

		/// <summary>
		/// Init parameters to use.
		/// </summary>
		protected override void InitializeParameters() {
			// Quality
			parameterSet.Add(qualityValue.Initialize("FishingGearManager/" + this.sensorID + "/" + sensorValueName + "/Quality"));
			qualityValue.ValueChangeEvent += new Parameter.ValueChangeEventHandler(qualityValue_ValueChangeEvent);
			base.InitializeParameters();
		}

		/// <summary>
		/// Quality parameter changed - check if value time = quality time
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		void qualityValue_ValueChangeEvent(object sender, ValueChangeEventArgs args) {
			qualityTime = args.parameterTime;
			// A point is accepted only when value and quality carry the same parameter time,
			// whichever of the two arrives last. A quality of 20 or less drops the point.
			if (qualityTime == valueTime) {
				if (qualityValue.GetValue() > 20)
					AcceptPoint();
			}
		}
		/// <summary>
		/// New available value. Set which line to use, and add to trawl.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		protected override void sensorValue_ValueChangeEvent(object sender, ValueChangeEventArgs args) {
			// This mirrors the quality handler, so the second of the pair to arrive triggers
			// AcceptPoint.
			valueTime = args.parameterTime;
			if (qualityTime == valueTime) {
				if (qualityValue.GetValue() > 20)
					AcceptPoint();
			}
		}

		/// <summary>
		/// Got new point. Convert and put into points-history and scroll.
		/// </summary>
		private void AcceptPoint() {
			long pingNum;
			// With no echogram attached there is no ping clock to place the point on, so the
			// sample is dropped.
			if (parentView == null) return;
			int result = 0;
			// Time from parameter
			UInt64 time = parentView.LastPingTime;
			// Calculate depth point (pingnumber)
			double depth = CalculatePoint(time, sensorValue.GetValue(), out result, out pingNum);
			// Check user depth (if 0, don't use any value)
			if (result == -10)
				return;
			// -20 is the "no opening point" marker. AddPoint only draws the lower line when
			// openingDepth is above -15.
			double openingDepth = -20;
			// If trawl opening
			if (DisplayOpening) {
				// Once any opening point has been stored, later points keep being added even if
				// the opening falls to zero, so the lower line does not break.
				if (parent.TrawlOpening > 0 || openingLineHistory.Count > 0) {
					openingDepth = depth + parent.TrawlOpening;

					// Add opening depth to history -- if not exist
					lock (openingLineHistory) {
						if (!openingLineHistory.Keys.Contains(pingNum)) {
							openingLineHistory.Add(pingNum, openingDepth);

							// Trimming starts only after 1000 entries and drops the oldest down to
							// 900. That removes 100 points at a time instead of one per ping.
							if (openingLineHistory.Count > 1000) {
								while (openingLineHistory.Count > 900) {
									openingLineHistory.RemoveAt(0);
								}
							}
						}
					}
				}
			}

			// Set main depth
			if (MainDepth)
				parent.NewDepth(depth);

			// Invoke (in view)
			if (showTrawl) {
				// Sensor events may arrive off the UI thread, so the canvas lines are only touched
				// through the view's dispatcher.
				parentView.Dispatcher.BeginInvoke(DispatcherPriority.Input,
			  (DispatcherOperationCallback)delegate(object state) {
				  AddPoint(pingNum, depth, openingDepth, result, time);
				  return null;
			  }, null);
			}
		}


		/// <summary>
		/// Add point to screen
		/// </summary>
		/// <param name="pingNum"></param>
		/// <param name="depth"></param>
		/// <param name="openingDepth"></param>
		/// <param name="resultD"></param>
		private void AddPoint(long pingNum, double depth, double openingDepth, int resultD, ulong time) {
			try {
				// The lines are created lazily here, because points can arrive before ShowTrawl or
				// Redraw has created them.
				if (myLine == null)
					CreateClearLines();
				if (myLine == null) return;
				double depthD = 0;
				// resultD is non-zero when the depth or ping lookup failed. In that case no upper
				// point is drawn.
				if (resultD == 0)
					depthD = parentView.Depth2Pixel(depth, 0, pingNum, out resultD);
				double pingX = 0;
				int pingResult = 0;
				if (resultD == 0) {
					pingX = parentView.Ping2Pixel(pingNum, 0, out pingResult);

					// Don't use ping if not visible;
					if (pingResult != 2) myLine.AddPoint( new System.Windows.Point(pingX, depthD) );
				}

				if (DisplayOpening && openingLine != null) {
					// A pingResult of 2 is treated as "ping not visible". The lower point reuses
					// the x from the upper point, so it is drawn only when that calculation ran.
					if (resultD == 0 && pingResult != 2 && openingDepth > -15) {
						double openingY = parentView.Depth2Pixel(openingDepth, 0, pingNum, out resultD);
						openingLine.AddPoint(new System.Windows.Point(pingX, openingY));
					}
				}
			} catch (Exception err) {
				MsgLog.LogDebugMessage("TrawlInfo caught exception in Line:AddPoint. " + err.Message);
			}
		}

		/// <summary>
		/// Calculate point (if distance to trawl is set, calculate relative pingnumber from "computer time"/real time) and calculate depth value.. depth higher than transducer -> positive values - bottom negative..
		/// </summary>
		/// <param name="time"></param>
		/// <param name="depth"></param>
		/// <param name="resultD"></param>
		/// <param name="pingNum"></param>
		/// <returns></returns>
		private double CalculatePoint(ulong time, double depth, out int resultD, out long pingNum) {
			int resultN = 0;
			resultD = 0;
			pingNum = 0;
			double height = depth;

			// If height parameter - Calculate height from depth..

			if (heightType) {
				pingNum = parentView.Time2Ping(time, 0, out resultN);
				// This height value is only used for the slant-range correction below; the plotted
				// depth is computed again further down.
				height = parentView.DepthAtPing(pingNum, out resultD) - depth;

			}
			// The lag correction applies only when the distance to the trawl exceeds 0.2 and, less
			// 20 m, is within the view distance. That distance is converted from nautical miles to
			// metres using 1852.
			if (parent.Distance2Trawl - 20.0 < parentView.ViewDistance * 1852.0 && parent.Distance2Trawl > .2) {
				long newPNum = parentView.Time2Ping(time, 0, out resultN);
				double dist = parent.Distance2Trawl;
				// Pythagoras turns the slant distance into horizontal distance. For example, a
				// distance of 500 m and a height of 300 gives sqrt(250000 - 90000) = 400 m, which
				// is about 0.216 nm.
				if (parent.Distance2Trawl > height) {
					dist = dist * dist - height * height;
					dist = Math.Sqrt(dist);
				}
				dist /= 1852;

				pingNum = parentView.PingRelativeDistance(newPNum, dist, out resultN);
			} else {
				pingNum = parentView.Time2Ping(time, 0, out resultN);
			}
			if (heightType) {
				// On a bottom-referenced echogram, the height is shown as a negative offset from
				// the bottom.
				if ( bottomEchogram )
					depth = -depth;
				else {
					double depthAtPing = parentView.DepthAtPing(pingNum, out resultD);
					// Bottom depths under 2 m are treated as missing. The -10 result tells
					// AcceptPoint to discard the point.
					if (depthAtPing < 2) {	// Bottom depth too low - don't set point.
						resultD = -10;
						return 0;
					}
					depth = depthAtPing - depth;
				}
			} else {
				if (bottomEchogram)
					depth -= parentView.DepthAtPing(pingNum, out resultD);
			}

			// Only points whose ping and depth lookups both succeeded are stored in the history.
			// Otherwise the two error codes are summed into resultD.
			if (resultD == 0 && resultN == 0) {
				lock (lineHistory) {
					if (!lineHistory.Keys.Contains(pingNum)) {
						lineHistory.Add(pingNum, depth);

						if (lineHistory.Count > 1000) {
							while (lineHistory.Count > 900) {
								lineHistory.RemoveAt(0);
							}
						}
					}
				}
			} else
				resultD += resultN;
			return depth;
		}

		/// <summary>
		/// Echogram added to view - Create new lines and redraw.
		/// </summary>
		/// <param name="echogramView"></param>
		internal override void Redraw(EchogramView echogramView) {
			parentView = echogramView;
			CreateClearLines();
			double openingDepth = -20;
			// openingDepth carries over from the previous key when a ping has no opening entry,
			// so gaps repeat the last opening depth.
			lock (lineHistory) lock (openingLineHistory) {
				foreach (long key in lineHistory.Keys) {
					if (DisplayOpening) {
						if (openingLineHistory.Keys.Contains(key)) {
							openingDepth = openingLineHistory[key];
						}
					}
					// Time 0 and result 0 are passed because the history already holds converted
					// depths.
					AddPoint(key, lineHistory[key], openingDepth, 0, 0);
				}
			}
		}

		/// <summary>
		/// Scroll
		/// </summary>
		/// <param name="scrollWidth"></param>
		internal override void Scroll(double scrollWidth) {
			if (myLine != null)
				myLine.Scroll(0, scrollWidth);
			if (openingLine != null)
				openingLine.Scroll(0, scrollWidth);
		}

		private void CreateClearLines() {
			if (parentView == null) return;
			int resultD;
			object val;
			// The echogram type is read again on every create or clear, so a switch to or from
			// "Bottom" takes effect on the next redraw.
			parentView.GetParameter_r("EchogramType", out val, out resultD);
			bottomEchogram = ((string)val) == "Bottom";
			if (myLine == null) {
				myLine = new ScrollLine();
				// Set color from line number.
				string colorName = "TrendColor" + lineNumber.ToString("D02", System.Globalization.CultureInfo.InvariantCulture);
				myLine.SetColor(colorName);
				// Set tooltip from sensor displayname
				myLine.SetTooltip(displayName);
				// Add "to view"
				parentView.echogramCanvas.Children.Add(myLine);
			} else
				myLine.ClearPoints();
			if (DisplayOpening) {
				if (openingLine == null) {
					openingLine = new ScrollLine();
					// Set color from line number.
					string colorName = "TrendColor" + lineNumber.ToString("D02", System.Globalization.CultureInfo.InvariantCulture);
					openingLine.SetColor(colorName);
					// Set tooltip from sensor displayname
					openingLine.SetTooltip(displayName + " Bottom Gear");
					// Add "to view"
					parentView.echogramCanvas.Children.Add(openingLine);
				} else
					openingLine.ClearPoints();
			}
		}

		/// <summary>
		/// Close line - clear history.
		/// </summary>
		internal override void Close() {
			// Lines are removed before parentView is cleared, because ClearLines needs the view's
			// canvas.
			ClearLines();
			parentView = null;
			base.Close();
		}

		private void ClearLines() {
			if (myLine != null) {
				myLine.ClearPoints();
				// This assumes parentView is still set; ClearLines throws if it was already nulled
				// while lines exist.
				parentView.echogramCanvas.Children.Remove(myLine);
				myLine = null;
			}
			if (openingLine != null) {
				openingLine.ClearPoints();
				parentView.echogramCanvas.Children.Remove(openingLine);
				openingLine = null;
			}
		}

		/// <summary>
		/// Get/set view of trawl
		/// </summary>
		internal override bool ShowTrawl {
			set {
				showTrawl = value;
				// When a view exists, line changes are marshalled onto its dispatcher. Without a
				// view they run inline, and CreateClearLines then returns early.
				if (parentView != null) {
					parentView.Dispatcher.BeginInvoke(DispatcherPriority.Input,
				   (DispatcherOperationCallback)delegate(object state) {
					   if (showTrawl)
						   CreateClearLines();
					   else
						   ClearLines();
					   return null;
				   }, null);
				} else {
					if (showTrawl)
						CreateClearLines();
					else
						ClearLines();
				}
			}
		}
		/// <summary>
		/// Returns the history points with startPing &lt;= ping &lt; stopPing. The result is true
		/// if either line has at least one point; color is the line's number.
		/// </summary>
		internal override bool GetTrawlSegments(long startPing, long stopPing, out int color, out SortedList<long, double> uLine, out SortedList<long, double> lLine) {
			bool ok = false;
			color = lineNumber;
			uLine = new SortedList<long, double>();
			lock (lineHistory) {
				foreach (KeyValuePair<long, double> history in lineHistory) {
					if (history.Key >= startPing && history.Key < stopPing) {
						uLine.Add(history.Key, history.Value);
						ok = true;
					}
				}
			}
			lLine = new SortedList<long, double>();
			lock (openingLineHistory) {
				foreach (KeyValuePair<long, double> history in openingLineHistory) {
					if (history.Key >= startPing && history.Key < stopPing) {
						lLine.Add(history.Key, history.Value);
						ok = true;
					}
				}
			}
			return ok;
		}
		/// <summary>
		/// Display Opening Line
		/// </summary>
		internal bool DisplayOpening { get; set; }
		/// <summary>
		/// Display name
		/// </summary>
		internal string DisplayName {
			get { return displayName; }
		}
		/// <summary>
		/// Set 'main depth' if this sensor is to be used as trawl depth
		/// </summary>
		internal bool MainDepth {
			get ;
			set;
		}
	}
}
