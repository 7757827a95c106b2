/*
 * Provides a draggable, resizable zoom rectangle that sits on a Canvas inside an echogram view and
 * keeps itself in step with parameters from that view. ZoomRectangle subscribes to the ZoomActive,
 * ZoomPinned, CurrentPingNumber, ZoomStartPing and ZoomStopPing parameters. Each notification is
 * matched to its cookie, and the rectangle is repositioned by turning ping numbers and depths into
 * pixels through IEchogramView. Its horizontal position is kept as Canvas.Right rather than Left.
 * A ZoomAdorner draws the dashed outline and, once activated, four MyThumb corners whose drags
 * resize the rectangle. Body drags and corner drags both end in IsResized, which raises
 * OnZoomResized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;

namespace Lornevia.EchoSounderViews.WpfEchogram
{               
    /// <summary>
    /// Initialize must be called with a parent that is at once an IParameterProviderDN, a
    /// FrameworkElement and an IEchogramView. Positioning code casts parent to FrameworkElement and
    /// reads its ActualWidth and ActualHeight, so those methods must not run after Terminate has
    /// cleared parent.
    /// </summary>
    public class ZoomRectangle : System.Windows.Controls.Control, IParameterSubscriber2, ISkinUser
    {

        public delegate void ZoomResized(ZoomRectangle zoom);

        /// <summary>
        /// Raised from IsResized, at the end of a body drag and at the end of any corner drag.
        /// </summary>
        public event ZoomResized OnZoomResized;

        private ISkinManager skinManager;

        #region declarations
        private IParameterProviderDN parent;

        private IEchogramView world2View;

        /// <summary>
        /// Each cookie pairs with a value and identifies that parameter in NotifyValueChanged. A
        /// cookie of 0 means there is no open subscription, and Terminate skips it.
        /// </summary>
        int activeCookie = 0;
        /// <summary>
        /// Activation level. At 0 the adorner is removed. At 2 it is created. From 3 up, ping
        /// notifications move the rectangle. At 4 or more, Loaded also calls CreateFinished.
        /// </summary>
        int active = 0;
        int pinnedCookie = 0;
        /// <summary>
        /// When pinned, startPing and stopPing act as offsets added to currentPing. When not
        /// pinned, stopPing is used as an absolute ping.
        /// </summary>
        bool pinned = false;
        int pingCookie = 0;
        int currentPing = 0;
        int startPingCookie = 0;
        int startPing = 0;
        int stopPingCookie = 0;
        int stopPing = 0;
        /// <summary>
        /// Set once a pinned rectangle has been placed with a span wider than 12 px, so later pings
        /// leave it alone. SetPosition clears it, and so does a stop-ping change whose pixel lookup
        /// returns hr 2.
        /// </summary>
        bool correctView = false;

        private ZoomAdorner za;
        
        /// <summary>
        /// True from MouseDown until TerminateDrag. While it is set, ping updates do not move the
        /// rectangle.
        /// </summary>
        bool mouseDown = false;
        /// <summary>
        /// Set while the pointer is outside the rectangle during a drag. IsDragged exposes it so
        /// the host can feed pointer positions into DragLost.
        /// </summary>
        bool dragLost = false;
        Point mouseDownPoint = new Point();
        /// <summary>
        /// Canvas.Right and Canvas.Top at drag start. Drag positions are these plus the pointer
        /// offset, and TerminateDrag resets them to 0.
        /// </summary>
        double downRight = 0;
        double downTop = 0;
        double dragX = 0;
        double dragY = 0;

        #endregion declarations

        private Cursor cursorHand = Cursors.Hand;

        #region constructors

        static ZoomRectangle()
        {
            // Makes the control look up its default style by its own type instead of inheriting
            // the Control style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomRectangle), new FrameworkPropertyMetadata(typeof(ZoomRectangle)));
        }

        #endregion constructors

        #region Interface implementation

        public bool Initialize(object oParent, ISkinManager skinManager)
        {
            this.skinManager = skinManager;
            // Registers for skin notifications when a skin manager is present, then reads colors
            // once.
            if (skinManager != null)
            {
                skinManager.Advice(this);
            }
            GetColors();

            this.parent = oParent as IParameterProviderDN;
            if (parent != null)
            {
                int hr = 0;
                object o = null;
                // The initial values of ZoomActive and CurrentPingNumber are not applied here. The
                // rectangle only acts on them when a later notification arrives.
                parent.SubscribeEx1_r("ZoomActive", this, out this.activeCookie, out o, out hr);
                
                parent.SubscribeEx1_r("ZoomPinned", this, out this.pinnedCookie, out o, out hr);
                // Where the subscribe call reports hr 0, the current value comes back in o and is
                // fed through NotifyValueChanged, just as a change notification would be.
                // ZoomPinned goes first, so later handlers see the pinned state.
                if (hr == 0)
                {
                    NotifyValueChanged(this.pinnedCookie, o, 0, null);
                }
                
                parent.SubscribeEx1_r("CurrentPingNumber", this, out this.pingCookie, out o, out hr);

                parent.SubscribeEx1_r("ZoomStartPing", this, out this.startPingCookie, out o, out hr);
                if (hr == 0)
                {
                    NotifyValueChanged(this.startPingCookie, o, 0, null);
                }
                parent.SubscribeEx1_r("ZoomStopPing", this, out this.stopPingCookie, out o, out hr);
                if (hr == 0)
                {
                    NotifyValueChanged(this.stopPingCookie, o, 0, null);
                }
            }

            world2View = oParent as IEchogramView;

            this.MouseUp += new MouseButtonEventHandler(ZoomRectangle_MouseUp);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ZoomRectangle_IsVisibleChanged);

            cursorHand = OurCursors.Hand;

            this.Loaded += new RoutedEventHandler(ZoomRectangle_Loaded);

            return true;
        }

        /// <summary>
        /// Creates the adorner if the activation level reached 2 before the control was loaded,
        /// since the adorner layer may not be found earlier. It repeats the setup done in
        /// NotifyValueChanged for level 2.
        /// </summary>
        void ZoomRectangle_Loaded(object sender, RoutedEventArgs e)
        {
            if (za == null)
            {
                if (active >= 2)
                {
                    AdornerLayer al = AdornerLayer.GetAdornerLayer(this);
                    if (al != null)
                    {
                        za = new ZoomAdorner(this, skinManager);
                        al.Add(za);

                        this.MouseDown += new MouseButtonEventHandler(ZoomRectangle_MouseDown);
                        // An invisible but non-null background lets clicks inside the rectangle
                        // reach MouseDown and start a drag.
                        Background = new SolidColorBrush();

                        this.Background.Opacity = 0;

                        this.Background.Opacity = 0;

                    }
                    // At level 4 or more, CreateFinished runs even when no adorner layer was
                    // found. It checks za itself.
                    if (active >= 4)
                    {
                        CreateFinished();
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the adorner to match the rectangle's visibility, as long as an adorner
        /// exists.
        /// </summary>
        void ZoomRectangle_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (za == null)
            {
                return;
            }
            if ((bool)e.NewValue)
            {
                za.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                za.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Closes each subscription that is still open, zeroes its cookie so a second call skips
        /// it, and drops the parent.
        /// </summary>
        public void Terminate()
        {
            int hr = 0;
            if (parent != null)
            {
                if (activeCookie != 0)
                {
                    parent.CloseSubscriptionEx_r("ZoomActive", activeCookie, out hr);
                    activeCookie = 0;
                }

                if (pinnedCookie != 0)
                {
                    parent.CloseSubscriptionEx_r("ZoomPinned", pinnedCookie, out hr);
                    pinnedCookie = 0;
                }
                
                if (pingCookie != 0)
                {
                    parent.CloseSubscriptionEx_r("CurrentPingNumber", this.pingCookie, out hr);
                    this.pingCookie = 0;
                }

                if (startPingCookie != 0)
                {
                    parent.CloseSubscriptionEx_r("ZoomStartPing", this.startPingCookie, out hr);
                    this.startPingCookie = 0;
                }
                if (stopPingCookie != 0)
                {
                    parent.CloseSubscriptionEx_r("ZoomStopPing", this.stopPingCookie, out hr);
                    this.stopPingCookie = 0;
                }
            }
            parent = null;
        }

        /// <summary>
        /// Arguments are in parent pixels. A right of 10 or less, or a top of -10 or less, means
        /// "keep the current value", and that value is read back from the Canvas. Width changes
        /// only when the span exceeds 10 px, and Height only when bottom is below top. For example,
        /// with parent width 800 and right 600, Canvas.Right becomes 200.
        /// </summary>
        public void SetPosition(double left, double top, double right,
	        double bottom)
        {
            if (right > 10) 
            {
                Canvas.SetRight(this, ((FrameworkElement)parent).ActualWidth - right);
            }
            else
            {
                right = ((FrameworkElement)parent).ActualWidth - Canvas.GetRight(this);
            }

            if (top > -10)
            {
                Canvas.SetTop(this, top);
            }
            else
            {
                top = Canvas.GetTop(this);
            }

            if (right > left + 10)
            {
                this.Width = right - left;
            }
            if (bottom > top)
            {
                this.Height = bottom - top;
            }
            // Forces the next pinned ping notification to place the rectangle again.
            correctView = false;
        }

        /// <summary>
        /// Pulls the rectangle up so its bottom edge stays inside the parent. For example, with
        /// parent height 500, Top 450 and height 100, Top becomes 400. It then runs the adorner's
        /// mouse-up path, which adds the corners and sets ZoomActive to 3.
        /// </summary>
        public void CreateFinished()
        {
            if ((Canvas.GetTop(this) + this.ActualHeight) > ((FrameworkElement)parent).ActualHeight)
            {
                Canvas.SetTop(this, ((FrameworkElement)parent).ActualHeight - this.ActualHeight);
            }
            if (za != null)
            {
                za.ZoomAdorner_MouseUp(null, null);
            }
        }

        public bool BeeingDragged { get; set;}

        /// <summary>
        /// Ends a corner drag and notifies listeners. It is also the last step of TerminateDrag for
        /// body drags.
        /// </summary>
        public void IsResized()
        {
                BeeingDragged = false;

                if (OnZoomResized != null)
                {
                    OnZoomResized(this);
                }
        }

        /// <summary>
        /// Rebuilds the rectangle from ping numbers and a depth range after the parent changes
        /// size. When pinned, the current ping is added to both start and stop, matching the pinned
        /// handling in NotifyValueChanged. Each coordinate is applied only when its pixel lookup
        /// reports hr 0.
        /// </summary>
        public void ParentResized(double rangeStart, double range)
        {
            int hr = 0;
            int hrRight =0;
            if (world2View != null)
            {
                int currPing = 0;
                if (pinned == true)
                {
                    currPing = currentPing;
                }
                double right = world2View.Ping2Pixel(this.stopPing + currPing, 0, out hrRight);
                if (hrRight == 0 && parent != null)
                {
                    Canvas.SetRight(this, ((FrameworkElement)parent).ActualWidth - right);
                }

                double left = world2View.Ping2Pixel(this.startPing + currPing, 0, out hr);
                // hr + hrRight equals 0 only when both are 0, assuming the error codes are never
                // negative.
                if (hr + hrRight == 0)
                {
                    this.Width = right - left;
                }

                // The top edge is the pixel of rangeStart. The bottom edge is the pixel of
                // rangeStart + range, so Height is the pixel span of the depth range.
                double top = world2View.Depth2Pixel(rangeStart, 0, 0, out hr);
                if (hr == 0)
                {
                    Canvas.SetTop(this, top);
                }
                double bottom = world2View.Depth2Pixel((range + rangeStart), 0, 0, out hr);
                if (hr == 0)
                {
                    this.Height = bottom - top;
                }
            }
        }

        public bool IsDragged()
        {
            return dragLost;
        }

        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
        
        }
        /// <summary>
        /// Dispatches on the cookie. Only one branch runs for each call.
        /// </summary>
        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            if (pingCookie == lCookie)
            {
                currentPing = (int)vPar;
                // Below level 3 the current ping is recorded but the rectangle is not moved.
                if (active < 3)
                {
                    return;
                }

                int hr = 0;
                if (pinned == false)
                {
                    // A body drag or a corner drag owns the position, so ping updates leave it
                    // alone until the drag ends.
                    if (mouseDown == true)
                    {
                        return;
                    }
                    if (BeeingDragged == true)
                    {
                        return;
                    }

                    if (world2View != null)
                    {
                        double px = world2View.Ping2Pixel(stopPing, 0, out hr);
                        if (hr == 0)
                        {
                            // If the left edge, stop-ping pixel minus width, would fall left of 0,
                            // the rectangle stops following absolute pings. It asks the parent to
                            // switch to pinned and the pinned value comes back as a notification.
                            // With px 100 and width 150 this triggers. With px 600, width 150 and
                            // parent width 800, Canvas.Right becomes 200 instead.
                            if ((px - this.ActualWidth) < 0)
                            {
                                parent.SetParameter_r("ZoomPinned", true, out hr);
                                return;
                            }
                            Canvas.SetRight(this, ((FrameworkElement)parent).ActualWidth - px - (dragX - downRight));
                        }
                    }
                }
                else // viewer is pinned
                {
                    // Once pinned, the rectangle is placed from startPing and stopPing offset by
                    // the current ping. This happens only until correctView is set, so later pings
                    // leave it where it is.
                    if (correctView == false)
                    {
                        int intHr = -1;
                        double left = world2View.Ping2Pixel(startPing + currentPing, 0, out intHr);
                        if (intHr == 0)
                        {
                            double right = world2View.Ping2Pixel(stopPing + currentPing, 0, out hr);
                            if (hr == 0)
                            {
                                // Spans of 12 px or less, for example left 300 and right 310, are
                                // not applied. correctView stays false and the next ping tries
                                // again.
                                if ((right - left) > 12)
                                {
                                    Canvas.SetRight(this, ((FrameworkElement)parent).ActualWidth - right);
                                    this.Width = right - left;
                                    correctView = true;
                                }
                            }
                        }
                    }
                }
            }
            else if (activeCookie == lCookie)
            {
                active = (int)vPar;
                // At level 0 the adorner is removed and body dragging is unhooked. Removing a
                // newly built delegate works because delegates compare by target and method.
                if (za != null && active == 0)
                {
                    AdornerLayer al = AdornerLayer.GetAdornerLayer(this);
                    al.Remove(za);
                    za = null;

                    this.MouseDown -= new MouseButtonEventHandler(ZoomRectangle_MouseDown);
                }
                else if (za == null && active == 2)
                {
                    AdornerLayer al = AdornerLayer.GetAdornerLayer(this);
                    if (al != null)
                    {
                        za = new ZoomAdorner(this, skinManager);
                        al.Add(za);

                        this.MouseDown += new MouseButtonEventHandler(ZoomRectangle_MouseDown);
                        Background = new SolidColorBrush();

                        this.Background.Opacity = 0;

                        this.Background.Opacity = 0;
                    }
                    else
                    {
                        MsgLog.LogDebugMessage("No Adorner layer");
                    }

                }
            }
            else if (startPingCookie == lCookie)
            {
                // Only stored. The rectangle moves on the next ping, stop-ping change or
                // ParentResized.
                startPing = (int)vPar;
            }
            else if (stopPingCookie == lCookie)
            {
                stopPing = (int)vPar;
                if (pinned == true)
                {
                    if (active < 3)
                    {
                        return;
                    }
                    if (mouseDown == true)
                    {
                        return;
                    }
                    if (BeeingDragged == true)
                    {
                        return;
                    }
                    if (world2View != null)
                    {
                        int intHr = 0;
                        // Only the status of the start-ping lookup is used here. hr 2 clears
                        // correctView so the next ping places the pinned rectangle again.
                        double left = world2View.Ping2Pixel(startPing + currentPing, 0, out intHr);
                        if (intHr == 2)
                        {
                            correctView = false;
                        }
                    }

                }
            }
            else if (pinnedCookie == lCookie)
            {
                // Only the integer 1 counts as pinned. Any other integer unpins.
                pinned = ((int)vPar == 1);
            }
        }

        /// <summary>
        /// Starts a body drag once. Move, leave and enter handlers exist only for the drag's
        /// duration. The pointer is measured in parent coordinates, and the position is recorded in
        /// the same Right/Top terms that the drag updates.
        /// </summary>
        private void ZoomRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (mouseDown == false)
            {
                mouseDown = true;
                this.MouseMove += new MouseEventHandler(ZoomRectangle_MouseMove);

                this.MouseLeave += new MouseEventHandler(ZoomRectangle_MouseLeave);
                this.MouseEnter += new MouseEventHandler(ZoomRectangle_MouseEnter);
                mouseDownPoint = e.GetPosition((FrameworkElement)parent);

                this.Cursor = cursorHand;

                downRight = Canvas.GetRight(this);
                downTop = Canvas.GetTop(this);
            }
        }

        void ZoomRectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                dragLost = false;
                return;
            }
        }

        void ZoomRectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            dragLost = true;
        }

        /// <summary>
        /// Lets the host continue a drag while the pointer is outside the rectangle, with p in
        /// parent coordinates. The move math matches ZoomRectangle_MouseMove. Passing mouseUp true
        /// ends the drag.
        /// </summary>
        public void DragLost(System.Windows.Point p, bool mouseUp)
        {
            if (mouseUp)
            {
                TerminateDrag();
                return;
            }
            Vector drag = Point.Subtract(mouseDownPoint, p);

            dragY = downTop - drag.Y;
            Canvas.SetTop(this, dragY);

            dragX = downRight + drag.X;
            Canvas.SetRight(this, dragX);
        }

        void ZoomRectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
            
                // v is the drag start minus the current point, so the pointer moving 20 px right
                // gives v.X = -20. That lowers Canvas.Right by 20 and moves the rectangle right.
                // Top gets downTop - v.Y, so it follows the pointer down.
                Vector v = Point.Subtract(mouseDownPoint, e.GetPosition((FrameworkElement)parent));

                dragY = downTop - v.Y;
                Canvas.SetTop(this, dragY);

                dragX = downRight + v.X;
                Canvas.SetRight(this, dragX);

            }
        } 

        private void ZoomRectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TerminateDrag();
        }

        /// <summary>
        /// Safe to call without an active drag: only dragLost is cleared then. When a drag is
        /// active, it restores the cursor, unhooks the drag handlers, zeroes the drag offsets and
        /// raises the resize notification.
        /// </summary>
        private void TerminateDrag()
        {
            if (mouseDown)
            {
                this.Cursor = null;
                mouseDown = false;
                this.MouseMove -= new MouseEventHandler(ZoomRectangle_MouseMove);
                this.MouseLeave -= new MouseEventHandler(ZoomRectangle_MouseLeave);
                this.MouseEnter -= new MouseEventHandler(ZoomRectangle_MouseEnter);
                dragX = 0;
                dragY = 0;
                downRight = 0;
                downTop = 0;
                IsResized();

            }
            dragLost = false;
        }

        void GetColors()
        {
        }

        #endregion

        #region ISkinUser Members

        public void InitializeSkin(ISkinManager skinManager)
        {
        }

        public void OnSkinChanged(object sender, EventArgs e)
        {
            GetColors();
        }

        #endregion
    }

    /// <summary>
    /// Draws the dashed outline of the adorned ZoomRectangle. After activation it also hosts the
    /// four corner thumbs. The thumbs live in visualChildren, and VisualChildrenCount and
    /// GetVisualChild expose that collection so WPF measures, arranges and renders them.
    /// </summary>
    public class ZoomAdorner : Adorner, ISkinUser
    {
        private ISkinManager skinManager;

        // To store and manage the adorner's visual children.
        private System.Windows.Media.VisualCollection visualChildren;

        #region "Thumb declarations"

        private MyThumb topLeft, topRight, bottomLeft, bottomRight;
        private Cursor cursorNWSE = Cursors.SizeNWSE;
        private Cursor cursorNESW = Cursors.SizeNESW;

        Pen dash = new Pen();

        #endregion

        #region initialize
        // Initialize the AdornerThumb, install the tranformation object that 
        // stores the changes to the thumb's position, and add an event 
        // handler for the DragDelta event.
        public ZoomAdorner(UIElement adornedElement, ISkinManager skinManager)
            : base(adornedElement)
        {
            this.skinManager = skinManager;
            if (skinManager != null)
            {
                skinManager.Advice(this);
            }
            dash.Thickness = 2.0;
            dash.DashStyle = DashStyles.Dash;
            GetColors();

            visualChildren = new System.Windows.Media.VisualCollection(this);
            this.MouseUp += new MouseButtonEventHandler(ZoomAdorner_MouseUp);
            cursorNWSE = OurCursors.ResizeNWSE;
            cursorNESW = OurCursors.ResizeNESW;

        }
        #endregion initialize

        #region corners
        /// <summary>
        /// Runs once. It is triggered by the first mouse-up on the adorner or by CreateFinished
        /// with null arguments. It adds the corners, unhooks itself and sets ZoomActive to 3 on the
        /// provider two parent levels above the rectangle. It needs the rectangle to have a
        /// FrameworkElement parent whose parent is that provider.
        /// </summary>
        public void ZoomAdorner_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (topLeft == null)
            {
                int hr = 0;
                AddCorners();
                ZoomRectangle z = this.AdornedElement as ZoomRectangle;
                IParameterProviderDN prov = ((FrameworkElement)z.Parent).Parent as IParameterProviderDN;
                this.MouseUp -= new MouseButtonEventHandler(ZoomAdorner_MouseUp);
                prov.SetParameter_r("ZoomActive", 3, out hr);
                // The new thumbs have no layout yet. Invalidating and updating arrange places them
                // on the corners right away.
                this.InvalidateArrange();
                this.UpdateLayout();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            FrameworkElement fe = this.AdornedElement as FrameworkElement;
            if (fe == null)
            {
                return;
            }
            // The outline uses the explicit Width and Height that the resize handlers maintain,
            // drawn from the adorner's origin.
            drawingContext.DrawRectangle(null, this.dash, new Rect(0.0, 0.0, fe.Width, fe.Height));

            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Adds corner to this adorner.
        /// </summary>
        public void AddCorners()
        {
            if (topLeft != null)
            {
                return;
            }

            // The top-left and bottom-right corners share the NWSE resize cursor, and the other
            // two share NESW.
            BuildAdornerCorner(ref topLeft, this.cursorNWSE);
            BuildAdornerCorner(ref topRight, this.cursorNESW);
            BuildAdornerCorner(ref bottomLeft, this.cursorNESW);
            BuildAdornerCorner(ref bottomRight, this.cursorNWSE);

            // DragStarted marks the rectangle as being dragged so ping updates pause.
            // DragCompleted clears that mark and raises the resize event.
            bottomLeft.DragDelta += new DragDeltaEventHandler(this.HandleBottomLeft);
            bottomRight.DragDelta += new DragDeltaEventHandler(this.HandleBottomRight);
            topLeft.DragDelta += new DragDeltaEventHandler(this.HandleTopLeft);
            topRight.DragDelta += new DragDeltaEventHandler(this.HandleTopRight);

            bottomRight.DragCompleted += new DragCompletedEventHandler(this.thumbs_DragCompleted);
            bottomLeft.DragCompleted += new DragCompletedEventHandler(this.thumbs_DragCompleted);
            topLeft.DragCompleted += new DragCompletedEventHandler(this.thumbs_DragCompleted);
            topRight.DragCompleted += new DragCompletedEventHandler(this.thumbs_DragCompleted);

            bottomLeft.DragStarted += new DragStartedEventHandler(thumbs_DragStarted);
            topLeft.DragStarted += new DragStartedEventHandler(thumbs_DragStarted);
            bottomRight.DragStarted += new DragStartedEventHandler(thumbs_DragStarted);
            topRight.DragStarted += new DragStartedEventHandler(thumbs_DragStarted);
        }
        #endregion corners

        #region thumb events
        // Event Handler to handle Corners
        void thumbs_DragStarted(object sender, DragStartedEventArgs e)
        {
            ZoomRectangle z = this.AdornedElement as ZoomRectangle;
            if (z != null)
            {
                z.BeeingDragged = true;
            }
        }

        void thumbs_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ZoomRectangle z = this.AdornedElement as ZoomRectangle;
            if (z != null)
            {
                z.IsResized();
            }
        }

        // Event Handler for HandleBottomRight Corner
        private void HandleBottomRight(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement adornedElement = this.AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (adornedElement == null || hitThumb == null)
                return;

            // HorizontalChange and VerticalChange are the distance from point of drag start to drag point. 
            // Can be negative, i.e. to the left and upwards. 

            // Ensure that the Width and Height are correctly initialized after the resize.  
            this.EnforceSize(adornedElement);

            // Change the size by the amount the user drags the mouse, as long as it's larger  
            // than the width or height of an adorner, respectively. 
            double widthChange = Math.Max(adornedElement.Width + args.HorizontalChange, hitThumb.DesiredSize.Width) - adornedElement.Width;
            Canvas.SetRight(adornedElement, Canvas.GetRight(adornedElement) - widthChange);
            adornedElement.Width = adornedElement.Width + widthChange;
            adornedElement.Height = Math.Max(args.VerticalChange + adornedElement.Height, hitThumb.DesiredSize.Height);
        }

        // Event Handler for HandleBottomLeft Corner 
        private void HandleBottomLeft(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement adornedElement = this.AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (adornedElement == null || hitThumb == null)
                return;

            // Ensure that the Width and Height are correctly initialized after the resize.  
            this.EnforceSize(adornedElement);

            // Change the size by the amount the user drags the mouse, as long as it's larger  
            // than the width or height of an adorner, respectively. 
            adornedElement.Width = Math.Max(adornedElement.Width - args.HorizontalChange, hitThumb.DesiredSize.Width);
            adornedElement.Height = Math.Max(args.VerticalChange + adornedElement.Height, hitThumb.DesiredSize.Height);
        }

        // Event Handler for HandleTopRight Corner
        private void HandleTopRight(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement adornedElement = this.AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (adornedElement == null || hitThumb == null)
                return;

            // Ensure that the Width and Height are correctly initialized after the resize.  
            this.EnforceSize(adornedElement);

            // Change the size by the amount the user drags the mouse, as long as it's larger  
            // than the width or height of an adorner, respectively. 
            double widthChange = Math.Max(adornedElement.Width + args.HorizontalChange, hitThumb.DesiredSize.Width) - adornedElement.Width;
            Canvas.SetRight(adornedElement, Canvas.GetRight(adornedElement) - widthChange);
            adornedElement.Width = adornedElement.Width + widthChange;

            // topShift is how much the top moves down, after clamping. Height 100 and
            // VerticalChange +30 give 30, so Top goes up by 30 and Height becomes 70.
            double topShift = -(Math.Max(adornedElement.Height - args.VerticalChange, hitThumb.DesiredSize.Height) - adornedElement.Height);
            Canvas.SetTop(adornedElement, Canvas.GetTop(adornedElement) + topShift);
            adornedElement.Height = adornedElement.Height - topShift;
        }

        // Event Handler for HandleTopLeft Corner 
        private void HandleTopLeft(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement adornedElement = this.AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (adornedElement == null || hitThumb == null)
                return;

            // Ensure that the Width and Height are correctly initialized after the resize.  
            this.EnforceSize(adornedElement);

            // Change the size by the amount the user drags the mouse, as long as it's larger  
            // than the width or height of an adorner, respectively. 
            adornedElement.Width = Math.Max(adornedElement.Width - args.HorizontalChange, hitThumb.DesiredSize.Width);
            // Top + Height stays constant, so the bottom edge is fixed. With Height 100 and
            // VerticalChange -20, topShift is -20, Top moves up 20 and Height becomes 120. The
            // clamp keeps Height at least the thumb's height.
            double topShift = -(Math.Max(adornedElement.Height - args.VerticalChange, hitThumb.DesiredSize.Height) - adornedElement.Height);
            Canvas.SetTop(adornedElement, Canvas.GetTop(adornedElement) + topShift);
            adornedElement.Height = adornedElement.Height - topShift;
        }

        /// <summary> 
        /// This method ensures that the Widths and Heights are initialized.  Sizing to content produces 
        /// Width and Height as Double.NaN. Because this Adorner explicitly resizes, the Width and Height 
        /// need to be set first. It also sets the maximum size of the adorned element. 
        /// </summary> 
        private void EnforceSize(FrameworkElement adornedElement)
        {
            if (adornedElement.Width.Equals(Double.NaN))
                adornedElement.Width = adornedElement.DesiredSize.Width;

            if (adornedElement.Height.Equals(Double.NaN))
                adornedElement.Height = adornedElement.DesiredSize.Height;

            // Runs on every drag delta, so the size caps follow the parent's current size.
            FrameworkElement parent = adornedElement.Parent as FrameworkElement;
            if (parent != null)
            {
                adornedElement.MaxHeight = parent.ActualHeight;
                adornedElement.MaxWidth = parent.ActualWidth;
            }
        }
        #endregion thumb events
        #region Overrides


        #region Size and position corners
        protected override Size ArrangeOverride(Size finalSize)
        {
            // This class handles rendering the four thumbs arranged in an quad.            
            double desiredWidth = AdornedElement.DesiredSize.Width;
            double desiredHeight = AdornedElement.DesiredSize.Height;

            double adornerWidth = this.DesiredSize.Width;
            double adornerHeight = this.DesiredSize.Height;

            if (topLeft != null)
            {
                topLeft.Arrange(new Rect(-adornerWidth / 2, -adornerHeight / 2, adornerWidth, adornerHeight));
                topRight.Arrange(new Rect(desiredWidth - adornerWidth / 2, -adornerHeight / 2, adornerWidth, adornerHeight));
                bottomLeft.Arrange(new Rect(-adornerWidth / 2, desiredHeight - adornerHeight / 2, adornerWidth, adornerHeight));
                bottomRight.Arrange(new Rect(desiredWidth - adornerWidth / 2, desiredHeight - adornerHeight / 2, adornerWidth, adornerHeight));
            }
            return finalSize;
        }


        #endregion Size and position corners

        #region BuildAdornerCorner

        /// <summary>
        /// Create an Adorner Corner
        /// </summary>
        /// <param name="cornerThumb">Corner that are to be used</param>
        /// <param name="customizedCursor">The cursor to use with the Adorner Corner</param>
        private void BuildAdornerCorner(ref MyThumb cornerThumb, Cursor customizedCursor)
        {
            //if there are something already then quit
            if (cornerThumb != null)
            {
                return;
            }

            // Adding the thumb to visualChildren makes it part of this adorner's visual tree. The
            // ref parameter assigns the corner field itself.
            cornerThumb = new MyThumb(customizedCursor);
            visualChildren.Add(cornerThumb);
        }
        #endregion BuildAdornerCorner

        protected override int VisualChildrenCount
        {
            get
            {
                return visualChildren.Count;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        /// <summary>
        /// Re-read on skin changes so the dash color follows the current skin.
        /// </summary>
        void GetColors()
        {
            dash.Brush = WpfResources.GetBrush("SolidContrastBrush", System.Windows.Media.Colors.White);
        }

        #endregion  Overrides

        #region ISkinUser Members

        public void InitializeSkin(ISkinManager skinManager)
        {
        }

        public void OnSkinChanged(object sender, EventArgs e)
        {
            GetColors();
        }

        #endregion
    }

    #region MyThumb
    public class MyThumb : Thumb
    {
        public MyThumb(Cursor cursor)
        {
            // FindResource throws when the application has no resource with this key, so the
            // ZoomThumb style must be defined in the application's resources.
            Style = (Style)Application.Current.FindResource("ZoomThumb"); //added theme reference to the application style/dictionary
            Cursor = cursor;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

        }
    }
    #endregion MyThumb
}
