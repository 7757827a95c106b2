//*******************************************************************
//
//       EchogramView
//
//       The process of setting up the WriteableBitmap seems quite
//       complicated. But it is necessary to have control over the
//       WriteableBitmap and be able to change Pixel format and data.
//       
//*******************************************************************
using System;
using System.Collections;                       // ArrayList
using System.Collections.Generic;               // Queue class
using System.Windows;                           // DependencyPropertyChangedEventArgs class
using System.Windows.Controls;                  // Canvas class
using System.Windows.Input;
using System.Windows.Media;                     // Colors etc.
using System.Windows.Shapes;
using System.ComponentModel;
using Microsoft.Win32;

using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;

using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;


using System.Runtime.InteropServices;           // DllImport

using System.Text.RegularExpressions;           // RegEx string functions

using System.IO;  // Streams
using System.Drawing;

using Lornevia.EchoSounderViews.WpfEchogram.Properties;


namespace Lornevia.EchoSounderViews.WpfEchogram
{
  public partial class EchogramView : UserControl, IEchogramView
  {

    /// <summary>
    /// Both labels are read once from the assembly's resources when the view is constructed. They
    /// therefore reflect the resource culture in effect at that moment, and later culture changes
    /// do not update them.
    /// </summary>
    private string rangeRelativeSurface = Properties.Resources.RangeRelativeSurface;
    private string rangeRelativeBottom = Properties.Resources.RangeRelativeBottom;

    private Cursor cursorCross = Cursors.Cross;

    /// <summary>
    /// This field initialiser runs before the constructor body. The bitmap object therefore already
    /// exists when the constructor calls CreateBitmap.
    /// </summary>
    private MyWriteableBitmap writableBitmap = new MyWriteableBitmap();

    /// <summary>
    /// The starting value "Sv" is the same as the default given to the ScatterType parameter that
    /// the constructor registers.
    /// </summary>
    private string scatterSubscription = "Sv";

    private double trawlDepth = 100.0;

    /// <summary>
    /// Both option flags start true. This is independent of the BiomassDisplay and TrawlDisplay
    /// parameters, which the constructor registers with false.
    /// </summary>
    private bool biomassOption = true;

    private bool fishingGearOption = true;

    /// <summary>
    /// SortedList keeps its entries ordered by ascending long key, so iterating walks keys from
    /// lowest to highest. Calling Add with a key that is already present throws, while assigning
    /// through the indexer replaces the existing entry.
    /// </summary>
    private SortedList<long, PingInfo> pingData = new SortedList<long, PingInfo>() { };
    /// <summary>
    /// Unlike the keys of pingData, this plain list keeps insertion order and accepts duplicate
    /// values.
    /// </summary>
    private List<long> displayedPings = new List<long>() { };

    private List<VerticalLine> verticalLines = new List<VerticalLine>() { };

    /// <summary>
    /// The constructor does not touch any of these proxies. Each one holds only its freshly
    /// constructed state until other members of the view use it.
    /// </summary>
    private DoubleParameterProxy longitudeProxy=new DoubleParameterProxy();
    private DoubleParameterProxy latitudeProxy=new DoubleParameterProxy();
    private DoubleParameterProxy equivalentBeamAngle = new DoubleParameterProxy();
    private DoubleParameterProxy pulseLength = new DoubleParameterProxy();
    private DoubleParameterProxy soundVelocity = new DoubleParameterProxy();
    private DoubleParameterProxy absorption = new DoubleParameterProxy();
    private DoubleParameterProxy gain = new DoubleParameterProxy();
    private DoubleParameterProxy saCorrection = new DoubleParameterProxy();
    private DoubleParameterProxy power = new DoubleParameterProxy();
    private DoubleParameterProxy frequency = new DoubleParameterProxy();
    private DoubleParameterProxy transducerDepth = new DoubleParameterProxy();
    private DoubleParameterProxy heave = new DoubleParameterProxy();
    private DoubleParameterProxy beamWidthAlong = new DoubleParameterProxy();
    private DoubleParameterProxy beamWidthAthwart = new DoubleParameterProxy();
    /// <summary>
    /// Most proxies in this block are double-valued. This one, annotationText, distanceSource,
    /// tooltipFlag and useUTC use the string, int and bool proxy types instead.
    /// </summary>
    private StringParameterProxy channelShort = new StringParameterProxy();
    private DoubleParameterProxy directionX = new DoubleParameterProxy();
    private DoubleParameterProxy bdUpper = new DoubleParameterProxy();
    private DoubleParameterProxy sampleInterval = new DoubleParameterProxy();
    private DoubleParameterProxy bdLower = new DoubleParameterProxy();
    private DoubleParameterProxy bdBackstep = new DoubleParameterProxy();
    private DoubleParameterProxy noiseEstimate = new DoubleParameterProxy();
    private DoubleParameterProxy equivalentNoise = new DoubleParameterProxy();
    private StringParameterProxy annotationText = new StringParameterProxy();
    private IntParameterProxy tooltipFlag = new IntParameterProxy();
    private BoolParameterProxy useUTC = new BoolParameterProxy();
    private StringParameterProxy distanceSource = new StringParameterProxy();

    /// <summary>
    /// A single TranslateTransform instance is created once and kept in this field, so the same
    /// object can be reused rather than rebuilt.
    /// </summary>
    private TranslateTransform tooltipTrf = new TranslateTransform();

    private double _pingCompression = 1.0;  // 1 = off
    /// <summary>
    /// This starts at -1.0 and is stored as a double, as is the compression factor above, even
    /// though ping numbers elsewhere in the view are long or int.
    /// </summary>
    private double _nextCompressPing = -1.0;
    private double _distanceInterval = 0.01;
    /// <summary>
    /// The time interval is unsigned, so it cannot hold a negative value. The distance interval is
    /// a double.
    /// </summary>
    private ulong _timeInterval = 10000;
    private double _minActualWidth = 1.0;

    /// <summary>
    /// The initial left and right time strings are exactly one minute apart. They are plain
    /// strings, so nothing here parses or validates them.
    /// </summary>
    private string _timeL = "12:00:00";
    private string _timeR = "12:01:00";
    
    /// <summary>
    /// SortedDictionary keeps annotations ordered by ascending ulong key. As with pingData, adding
    /// a duplicate key through Add throws.
    /// </summary>
    private SortedDictionary<ulong, AnnotationInfo> annotationList = new SortedDictionary<ulong, AnnotationInfo>() { };

    // Create Tickmark list
    private List<TickMark> tickMarks = new List<TickMark>() { };

    private string serverApplicationPrefix = "Local";    // Debug support
    private string _marketSegment = "Fishery";        // MarketSegment

    // Parameter definitions
    private ParameterProvider paramProv           = new ParameterProvider();
    /// <summary>
    /// Each parameter object below is constructed empty. The constructor gives each one its name,
    /// description and starting values through Initialize, and registers it with paramProv in the
    /// same expression.
    /// </summary>
    private IntParameter      debugFlag           = new IntParameter();
    private DoubleParameter   range               = new DoubleParameter();
    private DoubleParameter   rangeStart          = new DoubleParameter();
    private BoolParameter     autoRange           = new BoolParameter();
    private BoolParameter     autoRangeStart      = new BoolParameter();
    private StringParameter   echogramType        = new StringParameter();
    private DoubleParameter   upperBottomDetectorLimit  = new DoubleParameter();
    private DoubleParameter    lowerBottomDetectorLimit = new DoubleParameter();
    private DoubleParameter   bottomBackstep      = new DoubleParameter();
    private IntParameter      bottomDetectorActive = new IntParameter();
    private DoubleParameter   colorScaleMin       = new DoubleParameter();
    private DoubleParameter   colorScaleMax       = new DoubleParameter();
    private BoolParameter     showBiomass         = new BoolParameter();
    private DoubleParameter   biomassScaleFactor  = new DoubleParameter();
    private BoolParameter     showTrawl           = new BoolParameter();
    private IntParameter      showAnnotation      = new IntParameter();
    private DoubleParameter   svThreshold         = new DoubleParameter();
    private IntParameter      thresholdIndex      = new IntParameter();
    private StringParameter   selectedTVG         = new StringParameter();
    private StringParameter   ping2PingFilter     = new StringParameter();
    private DoubleParameter   userTVG             = new DoubleParameter();
    private StringParameter   bottomTVG           = new StringParameter();
    private DoubleParameter   bottomGain          = new DoubleParameter();
    private StringParameter   echogramExpansion   = new StringParameter();
    private StringParameter   echogramCompression = new StringParameter();
    private DoubleParameter   colorScaleMinNoTVG  = new DoubleParameter();
    private DoubleParameter   colorScaleMinTVG20  = new DoubleParameter();
    private DoubleParameter   colorScaleMinTVG40  = new DoubleParameter();
    private DoubleParameter   colorScaleMinUser   = new DoubleParameter();
    private IntParameter      colorScaleDialog    = new IntParameter();
    private IntParameter      horizontalAxis      = new IntParameter();
    private DoubleParameter   distanceSpan        = new DoubleParameter();
    private IntParameter      pingSpan            = new IntParameter();
    private IntParameter      timeSpan            = new IntParameter();
    private IntParameter      advanceSpeed        = new IntParameter();
    private IntParameter      axisLabel           = new IntParameter();
    private BoolParameter     axisLabelRelative   = new BoolParameter();
    private IntParameter      bottomLine          = new IntParameter();
    private IntParameter      zoomActive          = new IntParameter();
    private DoubleParameter   zoomRange           = new DoubleParameter();
    private DoubleParameter   zoomRangeStart      = new DoubleParameter();
    private IntParameter      zoomStartPing       = new IntParameter();
    private IntParameter      zoomStopPing        = new IntParameter();
    private IntParameter      zoomPinned          = new IntParameter();
    private IntParameter      zoomChanged         = new IntParameter();
    private IntParameter      currentPing         = new IntParameter();
    private IntParameter      startPing           = new IntParameter();
    private DoubleParameter   viewBiomass         = new DoubleParameter();
    private DoubleParameter   pingBiomass         = new DoubleParameter();
    private IntParameter      currentRegion       = new IntParameter();
    private BoolParameter     upwardLooking       = new BoolParameter();
    private BoolParameter     depthMarkerEnabled  = new BoolParameter();
    private BoolParameter     rangeScaleActive    = new BoolParameter();
    private IntParameter      rangeScaleNumber    = new IntParameter();
    /// <summary>
    /// Like ViewBiomass and PingBiomass, DisplayDepth is registered with a plain starting value and
    /// no bounds.
    /// </summary>
    private DoubleParameter   displayDepth        = new DoubleParameter();   // Depth for display on topbar
    private IntParameter      tickEnabled         = new IntParameter();
    private BoolParameter     otherViewDisplay    = new BoolParameter();

    /// <summary>
    /// These ten distinct numbers are passed to Subscribe_r in the constructor, one per subscribed
    /// parameter.
    /// </summary>
    private int rangeCookie             = 2001;
    private int gainCookie              = 2002;
    private int rangeStartCookie        = 2003;
    private int selectedTVGCookie       = 2004;
    private int ping2pingCookie         = 2005;
    private int userTVGCookie           = 2006;
    private int bottomTVGCookie         = 2007;
    private int expansionCookie         = 2008;
    private int compressionCookie       = 2009;
    private int bottomGainCookie        = 2010;

    // Post loaded variables
    private long _integrationStart = 1;

    /// <summary>
    /// The default is Hidden rather than Collapsed. In WPF, an element given this value keeps its
    /// layout space while not being drawn.
    /// </summary>
    private Visibility dmVisibility = Visibility.Hidden;

    /// <summary>
    /// ArrayList is non-generic and stores items as object. Anything read back from it must be
    /// cast, and value types are boxed on insertion.
    /// </summary>
    private ArrayList enumObjects = new ArrayList();

    // Private history variables
    private int historyWidth = 1000;
    /// <summary>
    /// This starts at 1, the same starting value the constructor gives the FirstPingInView
    /// parameter.
    /// </summary>
    private long firstHistoryPing = 1;

    private double lastStepAbove = 10000.0;

    /// <summary>
    /// A value of -1 lies outside any zero-based index, so it cannot be mistaken for a real
    /// position until it is assigned.
    /// </summary>
    private long maxDepthIndex = -1;

    /// <summary>
    /// The order of steps matters here. InitializeComponent must run first, because echogramCanvas
    /// is created from markup and would still be null before it. The default bitmap is built before
    /// any size or visibility handlers are attached. Parameters are registered and subscribed
    /// before the provider's events are hooked.
    /// </summary>
    public EchogramView()
    {
      // Set Component Name. Used for persisting data
      InitializeComponent();
      // The name is a fixed string, so every instance constructed this way persists its data under
      // the same component name.
      ComponentName = "UpperEchogram";

      // Create view bitmap with default size
      int width = 1000;
      int height = 900;
      // The 1000 by 900 size is used only until other code replaces the bitmap. SizeChanged is
      // attached after this call, so this initial creation does not go through that handler.
      CreateBitmap(width, height);

      // Needed for proper binding to automation
      echogramCanvas.DataContext = this;

      // Catch mouse up down event in magnifier and echogram
      this.MouseDown  += new MouseButtonEventHandler(EchogramView_MouseDown);
      // MouseDown and MouseUp are bubbling routed events. Clicks on child elements, such as the
      // canvas, reach these handlers unless a child marks the event as handled first.
      this.MouseUp    += new MouseButtonEventHandler(EchogramView_MouseUp);
      this.MouseLeave += new MouseEventHandler(EchogramView_MouseLeave);

      IsVisibleChanged += new DependencyPropertyChangedEventHandler(EchogramView_IsVisibleChanged);
      this.SizeChanged += new SizeChangedEventHandler(EchogramView_SizeChanged);

      // Echogram parameters
      paramProv.Add(debugFlag.Initialize("DebugFlag", "Enable output of debug messages", 0));
      // The three-argument form of Initialize supplies only a name, a description and one starting
      // value, with no further numbers.
      paramProv.Add(range.Initialize("Range", "Range of this view", 350.0));
      // Some parameters pass four numbers after the description. In every case shown, the first
      // and last are equal and lie between the middle two. For RangeStart these are 0, 0, 10000
      // and 0; for ColorScaleMin they are -70, -120, -20 and -70.
      paramProv.Add(rangeStart.Initialize("RangeStart", "Start range of this view", 0.0, 0.0, 10000.0, 0.0));
      paramProv.Add(autoRange.Initialize("AutoRange", "Range changes automatic depending on depth", false));
      paramProv.Add(autoRangeStart.Initialize("AutoRangeStart", "Start range changes automatic depending on depth", false));
      autoRange.AddAttribute("Enabled", 1);  // Always enabled
      paramProv.Add(echogramType.Initialize("EchogramType", "Surface, Bottom, Pelagic or Trawl", "Surface"));
      // The allowed values are one semicolon-separated string. The default "Surface" passed to
      // Initialize is the first of its four entries.
      echogramType.SetAttribute("ValueList", "Surface;Bottom;Pelagic;Trawl");
      echogramType.SetAttribute("Namespace", "EchogramType");
      // Both detector limits share the 0 to 10000 span used by RangeStart. The upper limit starts
      // at 2 and the lower limit at 1000.
      paramProv.Add(upperBottomDetectorLimit.Initialize("UpperDetectorLimit", "Upper level for internal depth subscriptions", 2.0, 0.0, 10000.0, 2.0));
      paramProv.Add(lowerBottomDetectorLimit.Initialize("LowerDetectorLimit", "lower level for internal depth subscriptions", 1000.0, 0.0, 10000.0, 1000.0));
      // All four numbers for the backstep are zero or negative. The span runs from -200 to 0, and
      // the starting value is -50.
      paramProv.Add(bottomBackstep.Initialize("BottomBackstep", "Bottom Backstep [dB]", -50.0, -200.0, 0.0, -50.0));
      paramProv.Add(bottomDetectorActive.Initialize("BottomDetectorActive", "Turn off bottom detector when set to 0", 1));
      // The numbers for ColorScaleMin are identical to those for ColorMinTVG20 (-70, -120, -20,
      // -70). ColorScaleMax, by contrast, is registered with only a starting value of -34.
      paramProv.Add(colorScaleMin.Initialize("ColorScaleMin", "Minimum value of current color scale", -70.0, -120.0, -20.0, -70.0));
      paramProv.Add(colorScaleMax.Initialize("ColorScaleMax", "Maximum value of current color scale", -34.0));
      paramProv.Add(svThreshold.Initialize("SvThreshold", "Minimum value for biomass integration", -70.0));
      // ThresholdIndex is an integer with the span 0 to 64 and a starting value of 0.
      paramProv.Add(thresholdIndex.Initialize("ThresholdIndex", "Numbers of hidden colors", 0, 0, 64, 0));
      paramProv.Add(showBiomass.Initialize("BiomassDisplay", "Turn on or off biomass display", false));
      paramProv.Add(biomassScaleFactor.Initialize("BiomassScaleFactor", "Scale biomass line", 10000.0, 10.0, 1000000.0, 10000.0));
      paramProv.Add(showTrawl.Initialize("TrawlDisplay", "Turn on or off trawl display", false));
      paramProv.Add(showAnnotation.Initialize("AnnotationDisplay", "Turn on or off annotation display", 0));
      // The field is named selectedTVG, but the parameter is registered under the name
      // "ScatterType". Code that looks the parameter up by name must use "ScatterType".
      paramProv.Add(selectedTVG.Initialize("ScatterType", "TVG for selected view", "Sv"));
      paramProv.Add(ping2PingFilter.Initialize("EchogramPingFilterState", "Ping to ping filter selection", "Off"));
      paramProv.Add(userTVG.Initialize("TVGFunction", "TVG for user defined TVG", 20.0, 0.0, 100.0, 20.0));
      paramProv.Add(bottomTVG.Initialize("TVGBottomType", "TVG below bottom", "TS"));
      paramProv.Add(bottomGain.Initialize("BottomGain", "Bottom gain adjustment", 0.0, -30.0, 30.0, 0.0));
      paramProv.Add(echogramExpansion.Initialize("ExpansionType", "Expansion of echogram (copy or interpolate)", "Interpolation"));
      paramProv.Add(echogramCompression.Initialize("CompressionType", "Compression of echogram (Mean or Peak)", "Mean"));
      // Each of the four colour-scale minimum parameters has its own span. For example, NoTVG
      // spans -150 to 0 with -110, and TVG40 spans -100 to 0 with -50.
      paramProv.Add(colorScaleMinNoTVG.Initialize("ColorMinNoTVG", "Minimum value of power color scale", -110.0, -150.0, 0.0, -110.0));
      paramProv.Add(colorScaleMinTVG20.Initialize("ColorMinTVG20", "Minimum value of 20 log color scale", -70.0, -120.0, -20.0, -70.0));
      paramProv.Add(colorScaleMinTVG40.Initialize("ColorMinTVG40", "Minimum value of 40 log color scale", -50.0, -100.0, 0.0, -50.0));
      paramProv.Add(colorScaleMinUser.Initialize("ColorMinUser", "Minimum value of user color scale", -70.0, -180.0, 0.0, -70.0));
      paramProv.Add(colorScaleDialog.Initialize("ColorScaleDialog", "Opens Color scale dialog", 0, 0, 1, 0));
      // Unlike the Enabled attribute added to AutoRange, this attribute is given a null value
      // rather than a number.
      colorScaleDialog.AddAttribute("Storage", null);
      // The numeric span is 0 to 7, which is wider than the three values named in the description.
      paramProv.Add(bottomLine.Initialize("BottomLine", "Shape of bottom line: off (0), On (1), white line (3) ", 1, 0, 7, 1));  
      paramProv.Add(horizontalAxis.Initialize("HorizontalAxis", "Axis type defining length of echogram", 2));
      // The three span parameters each cover one choice of horizontal axis. Distance uses 0.1 to
      // 20, pings use 10 to 20000, and time uses 60 to 18000. HorizontalAxis itself starts at 2
      // with no bounds.
      paramProv.Add(distanceSpan.Initialize("DistanceSpan", "Echogram length if distance is selected", 1.0, 0.1, 20.0, 1.0));
      paramProv.Add(pingSpan.Initialize("PingSpan", "Echogram length if ping numbers is selected", 1000, 10, 20000, 1000));
      paramProv.Add(timeSpan.Initialize("TimeSpan", "Echogram length if time is selected", 1200, 60, 18000, 1200));
      // The span -3 to 3 gives seven integer steps. This fits the description's 1/8 to 8 as powers
      // of two: -3 gives 2^-3 = 1/8, 0 gives 1, and 3 gives 2^3 = 8.
      paramProv.Add(advanceSpeed.Initialize("AdvanceSpeed", "Advance speed enum from 1/8 to 8", 0, -3, 3, 0));
      paramProv.Add(axisLabel.Initialize("AxisLabel", "Echogram annotation off(0), auto(1), time(4), distance(3)", 1, 0, 4, 1));
      paramProv.Add(axisLabelRelative.Initialize("AxisLabelRelative", "Echogram annotation absolute or relative", false));
      // ZoomActive allows 0 to 5. ZoomPinned and ZoomChanged are limited to 0 or 1, with pinned
      // starting at 1 and changed starting at 0.
      paramProv.Add(zoomActive.Initialize("ZoomActive", "Zoom view opened", 0, 0, 5, 0));
      paramProv.Add(zoomRange.Initialize("ZoomRange", "Range of zoom view", 350.0));
      paramProv.Add(zoomRangeStart.Initialize("ZoomRangeStart", "Start range of zoom view", 0.0));
      paramProv.Add(zoomStartPing.Initialize("ZoomStartPing", "Start ping for zoom view", -100));
      paramProv.Add(zoomStopPing.Initialize("ZoomStopPing", "Stop ping for zoom view", 0));
      paramProv.Add(zoomPinned.Initialize("ZoomPinned", "Zoom view is pinned", 1, 0, 1, 1));
      paramProv.Add(zoomChanged.Initialize("ZoomChanged", "Zoom view is updated and needs redraw", 0, 0, 1, 0));
      // These ping parameters are IntParameter. The ping keys stored in pingData and
      // displayedPings, however, are long.
      paramProv.Add(currentPing.Initialize("CurrentPingNumber", "Last received ping", 0));
      paramProv.Add(startPing.Initialize("FirstPingInView", "First ping in view", 1));
      paramProv.Add(viewBiomass.Initialize("ViewBiomass", "Calculated Sa for view", 0.0));
      paramProv.Add(pingBiomass.Initialize("PingBiomass", "Calculated Sa for ping", 0.0));
      paramProv.Add(currentRegion.Initialize("RegionChange", "Selected layer or region", 0));
      // UpwardLooking is the only parameter that gets its own value-changed handler, which is
      // attached at the end of the constructor.
      paramProv.Add(upwardLooking.Initialize("UpwardLooking", "Flag to determine if echogram is downward (false) or upward (true) looking", false));
      paramProv.Add(depthMarkerEnabled.Initialize("DepthMarkerEnabled", "Flag to determine if depth marker is enabled", false));
      paramProv.Add(rangeScaleActive.Initialize("RangeScaleActive", "Flag to determine if range scale is enabled", true));
      paramProv.Add(rangeScaleNumber.Initialize("RangeScaleNumber", "Tentative number of range lines", 4, 1, 10, 4));
      paramProv.Add(displayDepth.Initialize("DisplayDepth", "Depth for display on topbar.", 0.0));
      paramProv.Add(tickEnabled.Initialize("TickStatus", "Flag to determine if tick marker type", 0));
      paramProv.Add(otherViewDisplay.Initialize("OtherViewDisplay", "Flag to determine if limits for bottom view is displayed", false));
    
      // These locals receive the out values of each Subscribe_r call. Each call overwrites them,
      // and nothing reads them afterwards.
      int cookie;
      string name;

      // Each of the ten subscriptions passes this view and its own distinct cookie from the 2001
      // to 2010 set.
      range.Subscribe_r(rangeCookie, this, out cookie, out name);
      // The ColorScaleMin parameter is subscribed using the cookie held in gainCookie (2002). Any
      // code matching on cookies must pair 2002 with this parameter.
      colorScaleMin.Subscribe_r(gainCookie, this, out cookie, out name);
      rangeStart.Subscribe_r(rangeStartCookie, this, out cookie, out name);
      selectedTVG.Subscribe_r(selectedTVGCookie, this, out cookie, out name);
      ping2PingFilter.Subscribe_r(ping2pingCookie, this, out cookie, out name);
      userTVG.Subscribe_r(userTVGCookie, this, out cookie, out name);
      bottomTVG.Subscribe_r(bottomTVGCookie, this, out cookie, out name);
      echogramExpansion.Subscribe_r(expansionCookie, this, out cookie, out name);
      echogramCompression.Subscribe_r(compressionCookie, this, out cookie, out name);
      bottomGain.Subscribe_r(bottomGainCookie, this, out cookie, out name);

      // The provider's three events are attached only after every parameter has been added and
      // subscribed. Any such event raised synchronously during those earlier steps would therefore
      // not reach these handlers.
      paramProv.ParameterChanging += new ParameterChangingEventHandler(paramProv_ParameterChanging);
      paramProv.ParameterChanged += new ParameterChangedEventHandler(paramProv_ParameterChanged);
      paramProv.ParameterAcquisition += new ParameterAcquisitionEventHandler(paramProv_ParameterAcquisition);
    
      // This handler is attached to the UpwardLooking parameter itself rather than to paramProv.
      // It is added after the provider handlers, as the last step of construction.
      upwardLooking.ParameterValueChanged += new ParameterValueChangedEventHandler<BoolParameter, bool>(upwardLooking_ParameterValueChanged);

    }
  }
}
