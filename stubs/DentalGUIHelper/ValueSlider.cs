// Stand-in for the CAD host's DentalGUIHelper.ValueSlider (a slider with a value box and a unit); not the host's code.
// WPF: built, not run here.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DentalGUIHelper
{
    public class ValueSlider : UserControl
    {
        private readonly Label m_Description = new Label();
        private readonly Slider m_Slider = new Slider();
        private readonly TextBox m_TextBox = new TextBox();
        private readonly Label m_Unit = new Label();
        private double? m_Value;
        private int m_Decimals = 2;

        public event ValueSliderChangedEventHandler ValueChanged;

        public ValueSlider()
        {
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(m_Description, Dock.Left);
            DockPanel.SetDock(m_Unit, Dock.Right);
            DockPanel.SetDock(m_TextBox, Dock.Right);
            m_TextBox.MinWidth = 50;
            m_Description.Visibility = Visibility.Collapsed;
            panel.Children.Add(m_Description);
            panel.Children.Add(m_Unit);
            panel.Children.Add(m_TextBox);
            panel.Children.Add(m_Slider);
            Content = panel;

            m_Slider.ValueChanged += (s, e) => Value = e.NewValue;
            m_TextBox.LostFocus += (s, e) =>
            {
                double d;
                if (double.TryParse(m_TextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out d))
                    Value = d;
                else
                    ShowValue();
            };
        }

        /// <summary>The value, or null when empty; a change raises <see cref="ValueChanged"/>.</summary>
        public double? Value
        {
            get { return m_Value; }
            set
            {
                double? old = m_Value;
                m_Value = value;
                if (value.HasValue)
                    m_Slider.Value = value.Value;
                ShowValue();
                if (old != value && ValueChanged != null)
                    ValueChanged(this, new RoutedPropertyChangedEventArgs<double?>(old, value));
            }
        }

        public double MinSlider { get { return m_Slider.Minimum; } set { m_Slider.Minimum = value; } }
        public double MaxSlider { get { return m_Slider.Maximum; } set { m_Slider.Maximum = value; } }

        public int Decimals { get { return m_Decimals; } set { m_Decimals = value; ShowValue(); } }

        public bool TextBoxVisible
        {
            get { return m_TextBox.Visibility == Visibility.Visible; }
            set { m_TextBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool UnitLabelVisible
        {
            get { return m_Unit.Visibility == Visibility.Visible; }
            set { m_Unit.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string Description
        {
            get { return m_Description.Content as string; }
            set
            {
                m_Description.Content = value;
                m_Description.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string Unit { get { return m_Unit.Content as string; } set { m_Unit.Content = value; } }

        private void ShowValue()
        {
            m_TextBox.Text = m_Value.HasValue ? m_Value.Value.ToString("F" + m_Decimals, CultureInfo.CurrentCulture) : "";
        }
    }
}
