/*
 * Edits the horizontal axis settings of an echogram view: the axis mode, the distance, time and
 * ping spans, the advance speed, the axis label kind and whether labels are relative.
 * AcquireServices reads each setting from the first provider it is passed, fills the controls and
 * keeps a last-sent copy of each value. The event handlers then track the user's choices in fields
 * and rescale the spin values when a unit changes. AcceptChanges sends only the values that differ
 * from their last-sent copy, to the first provider and, when present, to the second, so the two
 * views are given the same settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Lornevia.EchoSounderViews.WpfEchogram;
using Lornevia.FormsAndControls.CommonWpfControls;
using Lornevia.CommonAndInterfaces.Interop.EKDefinitions;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;


namespace Lornevia.EchoSounderViews.WpfEchogram
{
	public partial class HorizontalAxisForm : Lornevia.ScreenManagement.WindowManager.FormBase.FormBase
	{
		public string ChannelId { get; set; }
		public string ViewName { get; set; }

		/// <summary>
		/// axisEnum holds the user's current choice and lastAxisEnum the value last read or sent;
		/// AcceptChanges writes HorizontalAxis only when the two differ.
		/// </summary>
		private enumViewAxis axisEnum = enumViewAxis.axisViewSize;
		private enumViewAxis lastAxisEnum = enumViewAxis.axisViewSize;

		/// <summary>
		/// These start values stay until a read succeeds, so after a failed read the first
		/// AcceptChanges will normally see the control's value as changed and send it.
		/// </summary>
		private double lastDistanceSpan = -1;
		private int lastPingSpan = -1000;
		private int lastTimeSpan = -1000;

		ParameterProxySet parameterSet;
		IParameterProviderDN echogram;
		IParameterProviderDN bottomEchogram;

		/// <summary>
		/// Slider position from -3 to 3, set by sliderAvanceSpeed_ValueChanged; its last-sent copy
		/// decides whether AdvanceSpeed is written.
		/// </summary>
		private int advanceSpeedEnum;
		private int lastAdvanceSpeedEnum;

		/// <summary>
		/// axisLabel changes only in radioLabel_Checked, while lastAxisLabel stays -1 until
		/// AxisLabel has been read.
		/// </summary>
		private int lastAxisLabel = -1;
		private int axisLabel = (int)enumAxisLabel.Auto;

		private bool lastAxisRelative = false;

		public HorizontalAxisForm()
		{
			InitializeComponent();
			// Bindings in the form's grid resolve against this form's own properties.
			formGrid.DataContext = this;
		}

		protected override void AcquireServices(System.IServiceProvider serviceProvider, object[] parameters)
		{
			try
			{
				parameterServer = serviceProvider.GetService(typeof(IParameterServerDN)) as IParameterServerDN;
				InitializeParameters(parameterServer);

				// The second provider may be absent and AcceptChanges checks it for null, but the
				// first is used unchecked, so a missing one throws here and the catch skips every
				// read below.
				echogram = parameters[0] as IParameterProviderDN;
				bottomEchogram = parameters[1] as IParameterProviderDN;

				int res = -4;
				Object parameterValue = null;
				echogram.GetParameter_r("HorizontalAxis", out parameterValue, out res);
				// A negative result leaves both the control and its last-sent copy as they were.
				// The unboxing casts need the exact boxed type; any other type throws, and the
				// catch then skips every later read.
				if (res >= 0)
				{
					axisEnum = (enumViewAxis)(int)parameterValue;
					switch (axisEnum)
					{
						case enumViewAxis.axisDistance:
							radioDistance.IsChecked = true;
							break;
						case enumViewAxis.axisTime:
							radioTime.IsChecked = true;
							break;
						case enumViewAxis.axisPingNumber:
							radioPing.IsChecked = true;
							// Ping number and view size share the ping radio and differ only by
							// the view-size box, so that box is set in both cases.
							checkViewSize.IsChecked = false;
							break;
						case enumViewAxis.axisDistanceTravelled:
							radioPing2.IsChecked = true;
							break;
						case enumViewAxis.axisViewSize:
						// Unknown values fall back to view size, and axisEnum is overwritten so
						// that lastAxisEnum matches what the controls show.
						default:
							axisEnum = enumViewAxis.axisViewSize;
							radioPing.IsChecked = true;
							checkViewSize.IsChecked = true;
							break;
					}
					lastAxisEnum = axisEnum;
				}

				parameterValue = null;
				echogram.GetParameter_r("DistanceSpan", out parameterValue, out res);
				if (res >= 0)
				{
					lastDistanceSpan = (double)parameterValue;
					udDistance.Value = lastDistanceSpan;
				}

				parameterValue = null;
				echogram.GetParameter_r("TimeSpan", out parameterValue, out res);
				if (res >= 0)
				{
					// The echogram's time span is in seconds and the unit combo starts on minutes,
					// so 600 s shows as 10 and 90 s as 1.5.
					lastTimeSpan = (int)parameterValue;
					udTime.Value = lastTimeSpan/60.0;
				}

				parameterValue = null;
				echogram.GetParameter_r("PingSpan", out parameterValue, out res);
				if (res >= 0)
				{
					lastPingSpan = (int)parameterValue;
					udPing.Value = lastPingSpan;
				}

				parameterValue = null;
				echogram.GetParameter_r("AdvanceSpeed", out parameterValue, out res);
				if (res >= 0)
				{
					lastAdvanceSpeedEnum = (int)parameterValue;
					advanceSpeedEnum = lastAdvanceSpeedEnum;
					// advanceSpeedEnum is also set directly, so the read value holds even when
					// moving the slider raises no change event.
					sliderAvanceSpeed.Value = lastAdvanceSpeedEnum;
				}

				parameterValue = null;
				echogram.GetParameter_r("AxisLabel", out parameterValue, out res);
				if (res >= 0)
				{
					lastAxisLabel = (int)parameterValue;
					// Values other than None, Time and Distance show as Auto. axisLabel is not
					// assigned here; it changes only when radioLabel_Checked runs.
					switch (lastAxisLabel)
					{
						case (int)enumAxisLabel.None:
							radioLabelNone.IsChecked = true;
							break;
						case (int)enumAxisLabel.Time:
							radioLabelTime.IsChecked = true;
							break;
						case (int)enumAxisLabel.Distance:
							radioLabelDistance.IsChecked = true;
							break;
						default:
							radioLabelAuto.IsChecked = true;
							break;
					}
				}

				parameterValue = null;
				echogram.GetParameter_r("AxisLabelRelative", out parameterValue, out res);
				if (res >= 0)
				{
					lastAxisRelative = (bool)parameterValue;
					// Both radios are set so exactly one of them appears chosen.
					radioLabelRelative.IsChecked = lastAxisRelative;
					radioLabelAbsolute.IsChecked = !lastAxisRelative;
				}
			}
			catch (System.Exception e)
			{
				Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in AcquireServices. " + e.Message);
			}

			// The base call runs even when a read above threw.
			base.AcquireServices(serviceProvider, parameters);
		}

		protected override bool AcceptChanges()
		{
			try
			{
				int result = -4;
				// Each setting is compared with its last-sent copy and written only if changed,
				// and the copy is then updated so the next accept does not send it again. The spin
				// value is truncated to an int before the comparison.
				if (lastPingSpan != (int)udPing.Value)
				{
					echogram.SetParameter_r("PingSpan", (int)udPing.Value, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("PingSpan", (int)udPing.Value, out result);
					lastPingSpan = (int)udPing.Value;
				}

				double distSpan = udDistance.Value;
				// Index 0 is metres and the echogram holds nautical miles, so 3704 m is sent as
				// 2.0.
				if (distanceUnit.SelectedIndex == 0)
					distSpan = distSpan / 1852.0;
				if (lastDistanceSpan != distSpan)
				{
					echogram.SetParameter_r("DistanceSpan", distSpan, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("DistanceSpan", distSpan, out result);
					lastDistanceSpan = distSpan;
				}

				// Minutes and hours are turned into seconds before rounding, so 1.5 minutes is sent
				// as 90 seconds and 0.1 hours as 360.
				int timeSpan = (int)udTime.Value;
				// At index 0 (seconds) the value is only truncated, so 12.7 is sent as 12.
				if (timeUnit.SelectedIndex == 1)
					timeSpan = (int)Math.Round(udTime.Value * 60);
				if (timeUnit.SelectedIndex == 2)
					timeSpan = (int)Math.Round(udTime.Value * 60 * 60);
				if (lastTimeSpan != timeSpan)
				{
					echogram.SetParameter_r("TimeSpan", timeSpan, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("TimeSpan", timeSpan, out result);
					lastTimeSpan = timeSpan;
				}

				if (lastAdvanceSpeedEnum != advanceSpeedEnum)
				{
					echogram.SetParameter_r("AdvanceSpeed", advanceSpeedEnum, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("AdvanceSpeed", advanceSpeedEnum, out result);
					lastAdvanceSpeedEnum = advanceSpeedEnum;
				}

				if (lastAxisEnum != axisEnum)
				{
					echogram.SetParameter_r("HorizontalAxis", (int)axisEnum, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("HorizontalAxis", (int)axisEnum, out result);
					lastAxisEnum = axisEnum;
				}

				if (lastAxisLabel != axisLabel)
				{
					echogram.SetParameter_r("AxisLabel", axisLabel, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("AxisLabel", axisLabel, out result);
					lastAxisLabel = axisLabel;
				}

				// IsChecked is a nullable bool, so a null state compares as different from either
				// stored value and is sent as false.
				if (lastAxisRelative != radioLabelRelative.IsChecked)
				{
					echogram.SetParameter_r("AxisLabelRelative", radioLabelRelative.IsChecked == true, out result);
					if (bottomEchogram != null)
						bottomEchogram.SetParameter_r("AxisLabelRelative", radioLabelRelative.IsChecked == true, out result);
					lastAxisRelative = radioLabelRelative.IsChecked == true;
				}
			}
			catch (System.Exception e)
			{
				// A throw skips the remaining writes, but the base accept below still runs and its
				// result is returned.
				Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in AcceptChanges. " + e.Message);
			}
			return base.AcceptChanges();
		}

		protected override void ReleaseServices()
		{
			// Clearing the field afterwards makes a repeated release do nothing.
			if (parameterSet != null)
			{
				parameterSet.Unsubscribe();
				parameterSet.Terminate();
				parameterSet = null;
			}
		}

		private void InitializeParameters(IParameterServerDN parameterServer)
		{
			
		}

		/// <summary>
		/// Shared Checked handler for the four axis radios and the view-size box: each radio
		/// enables only its own inputs and sets axisEnum, and an event from a radio that is not
		/// checked changes nothing.
		/// </summary>
		private void radioAxis_Checked(object sender, RoutedEventArgs e)
		{
			if (radioDistance.Equals(sender))
			{
				if (radioDistance.IsChecked == true)
				{
					udDistance.IsEnabled = true;
					distanceUnit.IsEnabled = true;

					udPing.IsEnabled = false;
					checkViewSize.IsEnabled = false;

					udTime.IsEnabled = false;
					timeUnit.IsEnabled = false;

					sliderAvanceSpeed.IsEnabled = false;
					advancedSpeedFigure.IsEnabled = false;
					
					axisEnum = enumViewAxis.axisDistance;
				}
			}
			else if(radioTime.Equals(sender))
			{
				if (radioTime.IsChecked == true)
				{
					udDistance.IsEnabled = false;
					distanceUnit.IsEnabled = false;

					udPing.IsEnabled = false;
					checkViewSize.IsEnabled = false;

					udTime.IsEnabled = true;
					timeUnit.IsEnabled = true;

					sliderAvanceSpeed.IsEnabled = false;
					advancedSpeedFigure.IsEnabled = false;

					axisEnum = enumViewAxis.axisTime;
				}
			}
			else if(radioPing.Equals(sender))
			{
				if (radioPing.IsChecked == true)
				{
					udDistance.IsEnabled = false;
					distanceUnit.IsEnabled = false;

					udPing.IsEnabled = true;
					checkViewSize.IsEnabled = true;

					udTime.IsEnabled = false;
					timeUnit.IsEnabled = false;

					sliderAvanceSpeed.IsEnabled = false;
					advancedSpeedFigure.IsEnabled = false;

					// The view-size box splits the ping radio into two axis modes.
					if(checkViewSize.IsChecked == true)
						axisEnum = enumViewAxis.axisViewSize;
					else
						axisEnum = enumViewAxis.axisPingNumber;
				}
			}
			else if(radioPing2.Equals(sender))
			{
				if (radioPing2.IsChecked == true)
				{
					udDistance.IsEnabled = false;
					distanceUnit.IsEnabled = false;

					udPing.IsEnabled = false;
					checkViewSize.IsEnabled = false;

					udTime.IsEnabled = false;
					timeUnit.IsEnabled = false;

					sliderAvanceSpeed.IsEnabled = true;
					advancedSpeedFigure.IsEnabled = true;

					axisEnum = enumViewAxis.axisDistanceTravelled;
				}
			}
			else if (checkViewSize.Equals(sender))
			{
				// The box matters only while the ping radio is chosen; otherwise its state is kept
				// for when that radio is chosen later.
				if(radioPing.IsChecked == true)
				{
					if(checkViewSize.IsChecked == true)
						axisEnum = enumViewAxis.axisViewSize;
					else
						axisEnum = enumViewAxis.axisPingNumber;
				}
			}
		}

		/// <summary>
		/// Keeps the distance spin showing the same span when the unit switches between metres
		/// (index 0) and nautical miles (index 1).
		/// </summary>
		private void distanceUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			//for the time being at least, the minimum values remain constant between conversions
			if (e.RemovedItems.Count == 0) return;
			
			//nautical miles conversion
			if (e.RemovedItems[0].Equals(distanceUnit.Items[1]))
			{
				// Raising the maximum before the value keeps the value inside the range at each
				// step: 5 nm under a 10 nm maximum becomes 9260 m under 18520 m.
				if (e.AddedItems[0].Equals(distanceUnit.Items[0]))
				{
					//meters
					udDistance.Maximum = udDistance.Maximum * 1852.0;
					udDistance.Value = udDistance.Value * 1852.0;

				}
			}
			//meters conversion
			else if (e.RemovedItems[0].Equals(distanceUnit.Items[0]))
			{
				if (e.AddedItems[0].Equals(distanceUnit.Items[1]))
				{
					//nautical miles
					udDistance.Value = udDistance.Value / 1852.0;
					// The value is lowered first, so it already lies under the new maximum when
					// that drops.
					udDistance.Maximum = udDistance.Maximum / 1852.0;
				}
			}

		}

		/// <summary>
		/// Rescales the time spin between seconds (index 0), minutes (index 1) and hours (index 2),
		/// with the same order as the distance units: the maximum moves first when numbers grow and
		/// last when they shrink. For example, 10 minutes becomes 600 seconds, or about 0.167
		/// hours.
		/// </summary>
		private void timeUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The first selection removes nothing, so there is no previous unit to convert from.
			if (e.RemovedItems.Count == 0) return;

			if (e.RemovedItems[0].Equals(timeUnit.Items[1]))
			{
				//minute conversions
				//hours
				if (e.AddedItems[0].Equals(timeUnit.Items[2]))
				{
					udTime.Value /= 60;
					udTime.Maximum /= 60;
					
				}
				//seconds
				else if (e.AddedItems[0].Equals(timeUnit.Items[0])){
					udTime.Maximum *= 60;
					udTime.Value *= 60;
				}
			}
			// Only one of these three blocks can match, since the removed item is a single entry.
			if (e.RemovedItems[0].Equals(timeUnit.Items[2]))
			{
				//hour conversions
				//minutes
				if (e.AddedItems[0].Equals(timeUnit.Items[1]))
				{
					udTime.Maximum *= 60;
					udTime.Value *= 60;
				}
				//seconds
				else if (e.AddedItems[0].Equals(timeUnit.Items[0]))
				{
					udTime.Maximum *= 60 * 60;
					udTime.Value *= 60 * 60;

				}
			}
			if (e.RemovedItems[0].Equals(timeUnit.Items[0]))
			{
				//seconds conversions
				//minutes
				if(e.AddedItems[0].Equals(timeUnit.Items[1]))
				{
					udTime.Value = udTime.Value / (60);
					udTime.Maximum = udTime.Maximum / (60);
				}
				else if(e.AddedItems[0].Equals(timeUnit.Items[2]))
				{
					udTime.Value = udTime.Value / (60 * 60);
					udTime.Maximum = udTime.Maximum / (60 * 60);
				}
			}
		}

		private void timeUnit_DropDownOpened(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Maps slider positions -3 to 3 onto advanceSpeedEnum and shows 2 raised to that position,
		/// so 2 shows 4 and -2 shows 1/4. Each match allows 0.1 of slack, and a value between
		/// positions, such as 1.5, changes neither field.
		/// </summary>
		private void sliderAvanceSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (Math.Abs(e.NewValue) < 0.1)
			{
				advanceSpeedEnum = 0;
				advancedSpeedFigure.Text = "1";
			}
			else if (Math.Abs(e.NewValue - 1.0) < 0.1)
			{
				advanceSpeedEnum = 1;
				advancedSpeedFigure.Text = "2";
			}
			else if (Math.Abs(e.NewValue - 2.0) < 0.1)
			{
				advanceSpeedEnum = 2;
				advancedSpeedFigure.Text = "4";
			}
			else if (Math.Abs(e.NewValue - 3.0) < 0.1)
			{
				advanceSpeedEnum = 3;
				advancedSpeedFigure.Text = "8";
			}
			else if (Math.Abs(e.NewValue + 1.0) < 0.1)
			{
				advanceSpeedEnum = -1;
				advancedSpeedFigure.Text = "1/2";
			}
			else if (Math.Abs(e.NewValue + 2.0) < 0.1)
			{
				advanceSpeedEnum = -2;
				advancedSpeedFigure.Text = "1/4";
			}
			else if (Math.Abs(e.NewValue + 3.0) < 0.1)
			{
				advanceSpeedEnum = -3;
				advancedSpeedFigure.Text = "1/8";
			}
		}

		/// <summary>
		/// Each label radio carries its label value as a string in CommandParameter. A parameter
		/// that is not a string or not an integer throws, is logged, and leaves axisLabel
		/// unchanged.
		/// </summary>
		private void radioLabel_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				axisLabel = Int32.Parse((string)((RadioButton)sender).CommandParameter);
			}
			catch (System.Exception ee)
			{
				Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in radioLabel_Checked. " + ee.Message);
			}
		}
	}
}
