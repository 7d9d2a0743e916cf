/*
 * Control that edits a nullable TimeSpan Value as a number plus a unit of seconds or minutes. The
 * text and the unit live in a TimeSpanEditorView exposed as InnerDataContext, and that view keeps
 * them in step with Value in both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WebAppTester.UI
{
    public enum TimeSpanUnit
    {
        Seconds = 0,
        Minutes = 1
    }

    /// <summary>
    /// Interaction logic for TimeSpanEditor.xaml
    /// </summary>
    public partial class TimeSpanEditor : UserControl
    {
        public static readonly DependencyProperty ValueProperty = 
            DependencyProperty.Register(nameof(Value), typeof(TimeSpan?), typeof(TimeSpanEditor), new PropertyMetadata());

        public TimeSpanEditor()
        {
            // The inner view is created before InitializeComponent, so it already exists when the
            // markup is loaded.
            InnerDataContext = new TimeSpanEditorView(this);
            InitializeComponent();
        }

        public TimeSpan? Value
        {
            get { return (TimeSpan?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public TimeSpanEditorView InnerDataContext { get; }
    }
}
