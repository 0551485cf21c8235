using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SELLANOR.Page.HeliosP2
{
    /// <summary>
    /// One gauge of the Helios P2 page. Built on a canvas, it draws its value as a ring: bottomArc
    /// is the whole track, topArc the share of the value (0 to 1, clockwise from the top) and
    /// progressText the reading in its unit. Built without a canvas, it only carries the voltage and
    /// current readings that the voltage panels bind to.
    /// </summary>
    public class HeliosP2CircularProgressBar : INotifyPropertyChanged
    {
        private readonly Canvas canvas;
        private readonly Path bottomArc;
        private readonly Path topArc;
        private readonly TextBlock progressText;

        private double efficiency;
        private double powerTemp;
        private double wattage;
        private double fanSpeed;
        private double voltage12V;
        private double voltage5V;
        private double voltage3V3;
        private double crueent_12V;
        private double crueent_5V;
        private double crueent_3V;

        public event PropertyChangedEventHandler PropertyChanged;

        public HeliosP2CircularProgressBar()
        {
        }

        public HeliosP2CircularProgressBar(Canvas canvas, Path bottomArc, Path topArc, TextBlock progressText)
        {
            this.canvas = canvas;
            this.bottomArc = bottomArc;
            this.topArc = topArc;
            this.progressText = progressText;
            SetProgress(0, string.Empty);
        }

        /// <summary>Efficiency as a fraction: 0.925 fills 92.5 % of the ring.</summary>
        public double Efficiency
        {
            get { return efficiency; }
            set { Set(ref efficiency, value); SetProgress(value, $"{value * 100:0.0} %"); }
        }

        /// <summary>Temperature in hundreds of °C: 0.4 is 40 °C.</summary>
        public double PowerTemp
        {
            get { return powerTemp; }
            set { Set(ref powerTemp, value); SetProgress(value, $"{value * 100:0.0} °C"); }
        }

        /// <summary>Output power in kW: 0.85 is 850 W.</summary>
        public double Wattage
        {
            get { return wattage; }
            set { Set(ref wattage, value); SetProgress(value, $"{value * 1000:0} W"); }
        }

        /// <summary>Fan speed in thousands of RPM: 1.2 is 1200 RPM.</summary>
        public double FanSpeed
        {
            get { return fanSpeed; }
            set { Set(ref fanSpeed, value); SetProgress(value, $"{value * 1000:0} RPM"); }
        }

        public double Voltage12V
        {
            get { return voltage12V; }
            set { Set(ref voltage12V, value); }
        }

        public double Voltage5V
        {
            get { return voltage5V; }
            set { Set(ref voltage5V, value); }
        }

        public double Voltage3V3
        {
            get { return voltage3V3; }
            set { Set(ref voltage3V3, value); }
        }

        public double Crueent_12V
        {
            get { return crueent_12V; }
            set { Set(ref crueent_12V, value); }
        }

        public double Crueent_5V
        {
            get { return crueent_5V; }
            set { Set(ref crueent_5V, value); }
        }

        public double Crueent_3V
        {
            get { return crueent_3V; }
            set { Set(ref crueent_3V, value); }
        }

        private void Set(ref double field, double value, [CallerMemberName] string name = null)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Redraws the ring for a fraction (kept within 0 to 1) and centres the text on the canvas.
        /// </summary>
        private void SetProgress(double fraction, string text)
        {
            if (canvas == null)
            {
                return;
            }
            double width = canvas.Width;
            double height = canvas.Height;
            Point center = new Point(width / 2, height / 2);
            double radius = (Math.Min(width, height) - topArc.StrokeThickness) / 2;

            bottomArc.Data = new EllipseGeometry(center, radius, radius);

            // A full turn cannot be one arc (its start and end points meet), so it stops just short.
            double angle = Math.Max(0, Math.Min(1, fraction)) * 359.99 * Math.PI / 180;
            Point start = new Point(center.X, center.Y - radius);
            Point end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
            PathFigure figure = new PathFigure { StartPoint = start };
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise, true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            topArc.Data = geometry;

            progressText.Text = text;
            progressText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(progressText, center.X - progressText.DesiredSize.Width / 2);
            Canvas.SetTop(progressText, center.Y - progressText.DesiredSize.Height / 2);
        }
    }
}
