/*
 * Extends a WPF slider with a level bar that OnRender draws after the slider's own rendering,
 * sized by where Level falls between MinLevel and MaxLevel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// A slider that also shows a level, between MinLevel and MaxLevel, as a bar along its track.
    /// </summary>
    public class SliderLevel : Slider
    {
        /// <summary>
        /// AffectsRender on each of the three level properties makes any change re-run OnRender, so
        /// the bar follows Level without other code invalidating the control.
        /// </summary>
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register("Level", typeof(double), typeof(SliderLevel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MinLevelProperty =
            DependencyProperty.Register("MinLevel", typeof(double), typeof(SliderLevel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaxLevelProperty =
            DependencyProperty.Register("MaxLevel", typeof(double), typeof(SliderLevel), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Level
        {
            get { return (double)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }

        public double MinLevel
        {
            get { return (double)GetValue(MinLevelProperty); }
            set { SetValue(MinLevelProperty, value); }
        }

        public double MaxLevel
        {
            get { return (double)GetValue(MaxLevelProperty); }
            set { SetValue(MaxLevelProperty, value); }
        }

        /// <summary>
        /// Draws the level under the slider's own parts: along the bottom edge when horizontal,
        /// up the left edge when vertical.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The fraction is clamped to 0..1 and falls back to 0 when the range is empty or
            // inverted; for example, Level 0.75 over 0.5..1 gives 0.5, and Level 2 gives 1.
            double fraction = MaxLevel > MinLevel ? Math.Max(0, Math.Min(1, (Level - MinLevel) / (MaxLevel - MinLevel))) : 0;
            // The bar is 3 units thick and, when vertical, grows from the bottom, so fraction 0.25
            // on a 200-high slider spans y 150 to 200.
            Rect bar = Orientation == Orientation.Horizontal
                ? new Rect(0, ActualHeight - 3, ActualWidth * fraction, 3)
                : new Rect(0, ActualHeight * (1 - fraction), 3, ActualHeight * fraction);
            drawingContext.DrawRectangle(Brushes.LimeGreen, null, bar);
        }
    }
}
