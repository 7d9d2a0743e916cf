/*
 * Draws a horizontal ruler whose labels are in units of Scale pixels per unit. Build picks a
 * spacing near TickDistance pixels whose leading digit is a power of two, then places a tick line
 * and a label at each multiple up to the control's width. Any tick whose label would run past the
 * right edge is dropped. A Scale change only marks the ruler dirty; the rebuild happens in the
 * next ArrangeOverride, which also rebuilds when the size changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WebAppTester.UI
{
    /// <summary>
    /// Interaction logic for ScaleView.xaml
    /// </summary>
    public partial class ScaleView : UserControl
    {
        /// <summary>
        /// The default is 1.0; every change goes through OnScaleChanged.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale", typeof(double), typeof(ScaleView), new PropertyMetadata(1.0, OnScaleChanged));

        /// <summary>
        /// Starts dirty so the first arrange builds the ticks; after that, a Scale change or a new
        /// size triggers a rebuild.
        /// </summary>
        private bool _isDirty = true;
        /// <summary>
        /// Size used by the last build, compared on each arrange so that a resize rebuilds the
        /// ticks.
        /// </summary>
        private Size _builtSize;

        public ScaleView()
        {
            InitializeComponent();
            TickHeight = 10;
            TickDistance = 30;
            TickSize = 1;
            TickBrush = Brushes.Black;
        }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            if (_isDirty || arrangeBounds != _builtSize)
                Build(arrangeBounds);

            return base.ArrangeOverride(arrangeBounds);
        }

        protected void Build(Size size)
        {
            canvas.Children.Clear();

            // invScale is the number of units that TickDistance pixels span, which is the target
            // label spacing in units.
            double invScale = TickDistance / Scale;
            int logValue;
            int step;
            
            // For a spacing below one unit the power of ten is counted the other way. Example:
            // Scale 100 gives invScale 0.3, logValue 1, step 3, f 4, length 0.4 units and tick 40
            // pixels. Scale 1 gives invScale 30, logValue 1, step 3, f 4, length 40 units and tick
            // 40 pixels.
            if (invScale < 1)
            {
                logValue = (int)Math.Ceiling(-Math.Log10(invScale));
                step = (int)Math.Round(Math.Pow(10, logValue) * invScale);
            }
            else
            {
                logValue = (int)Math.Ceiling(Math.Log10(invScale)) - 1;
                step = (int)Math.Round(invScale / Math.Pow(10, logValue));
            }

            // The leading digit is rounded up to the next power of two, so 3 becomes 4 and 2 stays
            // 2.
            int power = (int)Math.Ceiling(Math.Log(step, 2));
            double f = Math.Pow(2, power);

            double length;

            if (invScale < 1)
                length = f / Math.Pow(10, logValue);
            else
                length = f * Math.Pow(10, logValue);

            // length is the spacing in units; tick converts it to pixels.
            double tick = length * Scale;

            // Counting starts at one tick, not zero, so nothing is drawn at the left edge.
            double position = tick;
            var curLength = length;

            canvas.Children.Clear();

            while (position < size.Width)
            {
                var tickLine = new Line();
                tickLine.X1 = position;
                tickLine.X2 = position;
                tickLine.Y1 = size.Height - 1;
                tickLine.Y2 = size.Height - TickHeight;
                tickLine.Stroke = TickBrush;
                tickLine.StrokeThickness = TickSize;

                var label = new TextBlock();
                // Labels show one decimal place of the accumulated length.
                label.Text = curLength.ToString("0.0");
                // Measuring and arranging the detached label gives it an ActualWidth and
                // ActualHeight. These are used to center the label over its tick and to place it
                // just above the tick line.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                label.Arrange(new Rect(0.0, 0.0, 0.0, 0.0));

                var x = position - label.ActualWidth / 2;
                label.SetValue(Canvas.LeftProperty, x);
                label.SetValue(Canvas.TopProperty, size.Height - TickHeight - 2 - label.ActualHeight);

                // A label that would cross the right edge is dropped together with its tick line.
                if (x + label.ActualWidth <= size.Width)
                {
                    canvas.Children.Add(label);
                    canvas.Children.Add(tickLine);
                }

                position += tick;
                curLength += length;
            }

            _isDirty = false;
            _builtSize = size;
        }

        protected virtual void OnScaleChanged()
        {
            // Only marks the ruler dirty; the rebuild waits for the next arrange.
            _isDirty = true;
        }

        private static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScaleView)d).OnScaleChanged();
        }

        public double TickHeight { get; set; }

        public double TickDistance { get; set; }

        public Brush TickBrush { get; set; }

        public double TickSize { get; set; }
    }
}
