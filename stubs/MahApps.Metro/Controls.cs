// Stand-in de MahApps.Metro (non servi par les registres) : seulement les contrôles que CalreZo utilise,
// écrits ici à partir de leurs appelants. Ce n'est pas la bibliothèque d'origine.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.Controls
{
    /// <summary>Fenêtre de base : une Window WPF ordinaire.</summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>Saisie numérique : une zone de texte bornée par Minimum et Maximum.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        private bool _syncing;

        /// <summary>
        /// Minimum and Maximum are plain properties here, unlike MahApps, where they are dependency
        /// properties, so here they cannot be bound or styled.
        /// </summary>
        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            // Clamping happens only in this setter, whereas MahApps coerces Value against Minimum
            // and Maximum; a binding or SetValue call that writes ValueProperty directly is not
            // clamped here.
            set => SetValue(ValueProperty, value is { } v ? Math.Clamp(v, Minimum, Maximum) : null);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            box._syncing = true;
            box.Text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? "";
            box._syncing = false;
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }

        /// <summary>
        /// Typing is the only way to change the value here, unlike MahApps NumericUpDown, which
        /// also offers up and down buttons.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing) return;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) Value = v;
            else if (Text.Length == 0) Value = null;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }
    }

    /// <summary>Saisie d'une heure au format HH:mm.</summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedDateTimeProperty = DependencyProperty.Register(
            nameof(SelectedDateTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedChanged));

        public static readonly RoutedEvent SelectedDateTimeChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedDateTimeChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<DateTime?>), typeof(TimePicker));

        private bool _syncing;

        public DateTime? SelectedDateTime
        {
            get => (DateTime?)GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<DateTime?> SelectedDateTimeChanged
        {
            add => AddHandler(SelectedDateTimeChangedEvent, value);
            remove => RemoveHandler(SelectedDateTimeChangedEvent, value);
        }

        private static void OnSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (TimePicker)d;
            picker._syncing = true;
            picker.Text = ((DateTime?)e.NewValue)?.ToString("HH:mm") ?? "";
            picker._syncing = false;
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<DateTime?>((DateTime?)e.OldValue, (DateTime?)e.NewValue, SelectedDateTimeChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing) return;
            if (TimeSpan.TryParseExact(Text, @"hh\:mm", CultureInfo.InvariantCulture, out var time))
                SelectedDateTime = DateTime.Today.Add(time);
        }
    }
}
