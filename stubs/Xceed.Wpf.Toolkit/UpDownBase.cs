// Stands in for the Xceed Extended WPF Toolkit's up-down editors (InputBase, UpDownBase<T>, NumericUpDown<T>;
// not served by the NuGet registry). A text box that holds a typed Value: the text is read into Value when the
// box loses focus or Enter is pressed, Value is written back as text, the Up/Down keys step it, and each change of
// Value raises ValueChanged.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public abstract class InputBase : TextBox
    {
        public object Watermark { get; set; }
    }

    public abstract class UpDownBase<T> : InputBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        public T Value
        {
            get => (T)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        protected abstract string ConvertValueToText();
        protected abstract T ConvertTextToValue(string text);

        protected virtual void OnIncrement()
        {
        }

        protected virtual void OnDecrement()
        {
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up)
                OnIncrement();
            else if (e.Key == Key.Down)
                OnDecrement();
            else if (e.Key == Key.Enter)
                CommitText();
            else
            {
                base.OnPreviewKeyDown(e);
                return;
            }
            e.Handled = true;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            CommitText();
            base.OnLostKeyboardFocus(e);
        }

        // Text that does not read as a value puts the current value back.
        private void CommitText()
        {
            try
            {
                Value = ConvertTextToValue(Text);
            }
            catch (FormatException)
            {
            }
            Text = ConvertValueToText();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (UpDownBase<T>)d;
            control.Text = control.ConvertValueToText();
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }
    }

    public abstract class NumericUpDown<T> : UpDownBase<T>
    {
        public T Minimum { get; set; }
        public T Maximum { get; set; }
        public T Increment { get; set; }
        public string FormatString { get; set; }
    }

    public abstract class CommonNumericUpDown<T> : NumericUpDown<T?> where T : struct, IFormattable, IComparable<T>
    {
        private readonly Func<T, T, T> _add;
        private readonly Func<T, T, T> _subtract;

        protected CommonNumericUpDown(T increment, Func<T, T, T> add, Func<T, T, T> subtract)
        {
            Increment = increment;
            _add = add;
            _subtract = subtract;
        }

        protected override string ConvertValueToText()
        {
            return Value.HasValue ? Value.Value.ToString(FormatString, null) : string.Empty;
        }

        protected override T? ConvertTextToValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return Clamp((T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(text.Trim()));
            }
            catch (Exception ex) when (!(ex is FormatException))
            {
                throw new FormatException(ex.Message, ex);
            }
        }

        protected override void OnIncrement()
        {
            Value = Clamp(Value.HasValue ? _add(Value.Value, Increment ?? default(T)) : Minimum ?? default(T));
        }

        protected override void OnDecrement()
        {
            Value = Clamp(Value.HasValue ? _subtract(Value.Value, Increment ?? default(T)) : Maximum ?? default(T));
        }

        private T Clamp(T value)
        {
            if (Minimum.HasValue && value.CompareTo(Minimum.Value) < 0)
                return Minimum.Value;
            if (Maximum.HasValue && value.CompareTo(Maximum.Value) > 0)
                return Maximum.Value;
            return value;
        }
    }

    public class IntegerUpDown : CommonNumericUpDown<int>
    {
        public IntegerUpDown() : base(1, (a, b) => a + b, (a, b) => a - b)
        {
        }
    }

    public class DoubleUpDown : CommonNumericUpDown<double>
    {
        public DoubleUpDown() : base(1d, (a, b) => a + b, (a, b) => a - b)
        {
        }
    }
}
