/*
 * Holds the constants and fields that the processing, zoom and teardown code share, with no
 * behaviour of its own. Ping numbers, data subscription cookies, biomass accumulators, scroll grid
 * positions and last zoom pixels live here. The other parts of the partial class set and read
 * them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;

using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Microsoft.Win32;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
  /// <summary>
  /// Interaction logic for EchogramView.xaml
  /// </summary>
  public partial class EchogramView : UserControl, 
    IComponentInfo, IComponentRunControl, IScreenWindow, IProcessedDataSubscriber,
    IParameterProviderDN, IPaletteObserver, IParameterSubscriber2, IEchogramView, IParameterProvider,
    INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser,ISkinUser,
    IScreenOpacity, IOptionProvider, IDataSourceObserver2, IDataSourceObserver
  {
    /// <summary>
    /// Conversion factor from raw data to dB.
    /// </summary>
    public const double EK2DBWCONVERSION = 0.011758984;

    /// <summary>
    /// Resolution passed to PingInfo.SetData for each echo ping.
    /// </summary>
    public const int DATARESOLUTION = 2000;
    /// <summary>
    /// Number of pings held in pingData, and the most that integration may reach back. It covers
    /// the 3500-ping maximum of the integration interval and matches the 3600 pings of single
    /// targets that BackgroundLayer keeps.
    /// </summary>
    public const int PingBufferLength = 3600;
    /// <summary>
    /// Time stamps are rounded down to a whole multiple of this value when the time-axis grid
    /// starts.
    /// </summary>
    public const ulong FTSECOND = 10000000;
    /// <summary>
    /// Multiplies each ping's integrated value to give its DeltaSa.
    /// </summary>
    public const double nmiFactor = 43079594.24;
    public const double TOPMARGIN = 8.0;
    /// <summary>
    /// Tolerance for testing whether _nextDistanceLine still holds its starting 0.
    /// </summary>
    private const double Epsilon = 0.00001;

    #region private variables
    private WriteableBitmap historyBitmap;
    private IChannelWindowInfo channelWindow;
    IProcessedDataSubscriber scopeView;
    private IPaletteManager paletteManager;
    private ILanguageManager languageManager;
    private IWindowManager windowManager;
    private IOptionsManager optionManager;
    private TrawlInfo trawlInfo;
    /// <summary>
    /// Incoming buffers are matched against the cookie values, and 0 means the subscription is not
    /// open.
    /// </summary>
    private int echoCookie;
    private bool targetEchogram;
    private int bottomCookie;
    private int integrationLineCookie;
    private double lastIntDistance;
    /// <summary>
    /// Sum of DeltaSa × DeltaDistance over quality 0 pings, divided by ViewDistance in distance
    /// mode.
    /// </summary>
    private double bioDistanceAccu;
    private double bioPingAccu;
    private double lastBioValue;
    /// <summary>
    /// Count of quality 0 pings behind the bioPingAccu average.
    /// </summary>
    private int _integrationPoints;
    private bool distanceIntegration;
    private bool biomassError;
    private bool sonarEchogram;
    /// <summary>
    /// Key of the newest ping in pingData, raised by each bottom message or first sonar chunk.
    /// </summary>
    private long currentPingNumber;
    private long queuedPingNumber;
    private long drawPingNumber;
    private byte[] pingColumn;
    /// <summary>
    /// Running total of the screen columns from FindScroll.
    /// </summary>
    private int accumulatedPingWidth;
    private ScreenOpacity screenOpacity;
    private Color textColor;
    private IEngineeringUnit depthUnit;
    private IEngineeringUnit distanceUnit;

    private ParameterProxySet paramSet;
    private bool toolTipOpen;
    private Point tooltipPoint;
    private bool ttJustOpen;
    private MouseEventArgs lastEventArgs;
    private ParamStg rootState;
    private double[] _currentRangeTable;
    /// <summary>
    /// Selectable ranges per display unit; the view uses the bottom detector's tables. The tree
    /// holds no PassiB ("pb") table, so that unit shares the fathom steps.
    /// </summary>
    private static readonly double[] RangeSurfaceTableMeter = BottomDetectorViewModel.RangeSurfaceTableMeter;
    private static readonly double[] RangeSurfaceTableFeet = BottomDetectorViewModel.RangeSurfaceTableFeet;
    private static readonly double[] RangeSurfaceTableFathom = BottomDetectorViewModel.RangeSurfaceTableFathom;
    private static readonly double[] RangeSurfaceTablePassiB = BottomDetectorViewModel.RangeSurfaceTableFathom;
    /// <summary>
    /// Next distance at which a column is drawn; 0 until the first ping.
    /// </summary>
    private double _nextDistanceLine;
    /// <summary>
    /// Next time stamp at which a column is drawn; 0 until the first ping.
    /// </summary>
    private ulong _nextTimeLine;
    private ulong lastTickmark;
    private double lastTickDistance;
    private EchogramView otherView;
    #endregion privates

    #region borders
    private ScrollLine upperBorder, lowerBorder;
    private uint typeMixFlag;
    private double upBorder;
    private int upBorderCookie;
    private double loBorder;
    private int loBorderCookie;
    private int borderEchogramTypeCookie;
    #endregion borders

    private BackgroundLayer backgroundLayer;
    #region selected echogramlayer
    private IParameterProviderDN currentLayer;
    #endregion selected echogramlayer
    #region gui

    #region INotifyPropertyChanged
    #endregion INotifyPropertyChanged
    #endregion gui

    private Lornevia.MenuManagement.TopValueItem tvi;
    #region echogramlayers
    public delegate void NameChangeEventHandler(object sender, EventArgs e);
    private NameChangeEventHandler nameChanged;
    #endregion echogramlayers
    #region zoomRectangle
    /// <summary>
    /// Last handled zoom edges in pixels, compared with a 0.1 pixel tolerance to skip tiny moves.
    /// </summary>
    private double lastZoomTopPixel;
    private double lastZoomBottomPixel;
    private double lastZoomStartPixel;
    private double lastZoomStopPixel;
    #endregion zoomRectangle

    #region USBHistory
    private int historyPixel = 0; //how many pixel columns saved in current file
    private int historyFiles = 0; //how many history files exist - file==2*width, ie 2 file handling per width

    private byte[] historyPixelData;
    /// <summary>
    /// Receives raw buffer copies when debugFlag is 77.
    /// </summary>
    private System.IO.FileStream testFile;
    #endregion USBHistory
    /// <summary>
    /// One subscription shared by the depth and distance units and closed through both in
    /// ReleaseServices.
    /// </summary>
    private SubscriptionDataChanged unitChangeSubscription;
    private double lastMaxDepth;

    #region layout elements
    #endregion layout elements
  }
}
