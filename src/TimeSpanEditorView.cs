/*
 * Two-way bridge between a TimeSpanEditor's TimeSpan Value and a text number in the chosen unit.
 * Changes to the control's Value are observed through a DependencyPropertyDescriptor and turned
 * into text by UpdateFromControl. Text set through Value is parsed back into the control by
 * UpdateToControl. Changing Unit re-renders the current duration in the new unit instead of
 * reinterpreting the existing text.
 */
using System;

namespace WebAppTester.UI
{
    public class TimeSpanEditorView : BaseView
    {
        private TimeSpanUnit _unit;
        private string _value;
        private TimeSpanEditor _editor;

        public TimeSpanEditorView(TimeSpanEditor editor)
        {
            _editor = editor;
            _value = "";
            
            UnitList = new[] { TimeSpanUnit.Seconds, TimeSpanUnit.Minutes };
            // Seconds is already the field's default value, so this assignment returns early and
            // triggers no update; the text stays empty until the control's Value changes.
            Unit = TimeSpanUnit.Seconds;

            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(TimeSpanEditor.ValueProperty, typeof(TimeSpanEditor))
                .AddValueChanged(editor, (s, e) => UpdateFromControl());
        }

        protected void UpdateFromControl()
        {
            // Null and zero durations both show as empty text. Otherwise 90 seconds shows as 90 in
            // seconds, or as 1.5 in minutes.
            if (_editor.Value == null || _editor.Value.Value.Ticks == 0)
                Value = "";
            else
            {
                switch (_unit)
                {
                    case TimeSpanUnit.Seconds:
                        Value = _editor.Value.Value.TotalSeconds.ToString();
                        break;

                    case TimeSpanUnit.Minutes:
                        Value = _editor.Value.Value.TotalMinutes.ToString();
                        break;
                }
            }
        }

        protected void UpdateToControl()
        {
            // Blank text writes TimeSpan.Zero, not null, and that value then renders back as empty
            // text.
            if (String.IsNullOrWhiteSpace(_value))
                _editor.Value = TimeSpan.Zero;
            else
            {
                switch (_unit)
                {
                    case TimeSpanUnit.Seconds:
                        // double.Parse uses the current culture, and it throws on text that is not
                        // a number.
                        _editor.Value = TimeSpan.FromSeconds(double.Parse(_value));
                        break;

                    case TimeSpanUnit.Minutes:
                        _editor.Value = TimeSpan.FromMinutes(double.Parse(_value));
                        break;
                }
            }
        }

        public TimeSpanUnit Unit
        {
            get => _unit;
            set
            {
                if (_unit == value)
                    return;

                _unit = value;
                // The text is recomputed from the control, so the duration is kept and only its
                // rendering changes.
                UpdateFromControl();

                OnPropertyChanged(nameof(Unit));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                // This equality check ends the round trip. For example, "1.50" written to the
                // control comes back from UpdateFromControl as "1.5". That inner set runs once
                // more, but it leaves the control's value unchanged, so no further change is
                // raised.
                if (_value == value)
                    return;

                _value = value;
                UpdateToControl();
                OnPropertyChanged(nameof(Value));
            }
        }

        public TimeSpanUnit[] UnitList
        {
            get;
        }
    }
}
