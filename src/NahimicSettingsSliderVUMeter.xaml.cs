/*
 * Ties a slider to one float setting of the settings service and shows a live level for a second
 * setting on the same slider. On Loaded it reads both settings' ranges, maps the setting's value
 * onto the slider range, hooks slider and mouse events and joins a static 50 ms timer shared by
 * all instances: the first counted instance starts it and turns NS_SETTING_VOICE_UI on, and the
 * last Unloaded stops it and turns it off. Slider moves are scaled back and written to the setting
 * unless IsMuted is set. Notify animates the slider to a value changed elsewhere, and mouse press
 * and release toggle IsBlind, with a 300 ms delay on release.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NahimicSettingsIPCLib;
using System.Windows.Input;
using System.Threading;

namespace NahimicSettingsWPFControls
{
    [TemplatePart(Name = "PART_NSSlider", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_NSVUMeter", Type = typeof(ProgressBar))]
    public partial class NahimicSettingsSliderVUMeter : NahimicSettingsBaseControl
    {
        /// <summary>
        /// Minimum and Maximum default to 0; Loaded treats both being 0 as unset and takes the
        /// setting's own range instead.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(NahimicSettingsSliderVUMeter), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(NahimicSettingsSliderVUMeter), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(NahimicSettingsSliderVUMeter));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(NahimicSettingsSliderVUMeter));

        /// <summary>
        /// Names the setting whose energy is polled each tick for the level display; its traits
        /// give the level's bounds.
        /// </summary>
        public static readonly DependencyProperty VUMeterNSettingProperty =
            DependencyProperty.Register("VUMeterNSetting", typeof(ENahimicSetting), typeof(NahimicSettingsSliderVUMeter));

        /// <summary>
        /// Range and default of NSetting as reported by GetFloatTraits at Loaded, used to convert
        /// between slider positions and setting values.
        /// </summary>
        private double SettingsMinimum = 0;
        private double SettingsMaximum = 0;
        private double SettingsDefault = 0;
        /// <summary>
        /// Written by both Notify (the setting's value) and UpdateVumeter (the meter energy), so it
        /// holds whichever was read last.
        /// </summary>
        private double SettingsValue = 0;
        /// <summary>
        /// Traits of VUMeterNSetting stored at Loaded; the slider's level bounds are set from the
        /// same values.
        /// </summary>
        private double VUMeterSettingsMinimum = 0;
        private double VUMeterSettingsMaximum = 0;
        private double VUMeterSettingsDefault = 0;

        public event EventHandler ValueChanged;

        /// <summary>
        /// One timer and one counter for every instance: each loaded instance adds its own
        /// UpdateVumeter to Tick, and the counter decides when the timer starts and stops.
        /// </summary>
        private static DispatcherTimer vumeterTimer = new DispatcherTimer();
        private static int instanceCounter = 0;
        // Set once this instance's Loaded has counted it, so Unloaded uncounts only what was counted.
        private bool isCounted = false;
        // Counts presses, so a release's delayed clear of IsBlind skips a press that came after it.
        private int mouseDownCount = 0;

        public NahimicSettingsSliderVUMeter()
        {
            InitializeComponent();
        }

        public double Minimum
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public ENahimicSetting VUMeterNSetting
        {
            get { return (ENahimicSetting)GetValue(VUMeterNSettingProperty); }
            set { SetValue(VUMeterNSettingProperty, value); }
        }

        /// <summary>
        /// Scales the slider position from the slider range to the setting range and writes it,
        /// skipping the write while IsMuted is set so the values Notify's animation passes through
        /// are not written back; ValueChanged is raised either way.
        /// </summary>
        private void NSSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsMuted)
            {
                Slider slider = sender as Slider;
                double fSettingValue = NahimicSettingsBaseControl.Scale(slider.Value, slider.Minimum, slider.Maximum, SettingsMinimum, SettingsMaximum);
                NahimicSettingsBaseControl.s_NahimicSettings.SetFloatSetting(NSetting, (float)fSettingValue);
            }
            if (ValueChanged != null)
            {
                ValueChanged(this, e);
            }
        }
        /// <summary>
        /// Tick handler: reads the current energy of VUMeterNSetting and draws it as the slider's
        /// level, within the bounds set at Loaded.
        /// </summary>
        public void UpdateVumeter(object sender, EventArgs e)
        {
            float fValue = 0;
            NahimicSettingsBaseControl.s_NahimicSettings.GetVUMeterEnergy(VUMeterNSetting, out fValue);
            SettingsValue = fValue;
            PART_NSSlider.Level = fValue;
        }

        /// <summary>
        /// Ignores eSetting and rereads NSetting. The slider is animated over 80 ms from its
        /// current position to the new scaled value, and IsBlind and IsMuted stay set until the
        /// animation completes, so the intermediate values are not written back to the setting.
        /// </summary>
        public override void Notify(ENahimicSetting eSetting)
        {
            IsBlind = true;
            IsMuted = true;

            float settingValue = 0;
            NahimicSettingsBaseControl.s_NahimicSettings.GetFloatSetting(NSetting, out settingValue);
            SettingsValue = settingValue;

            double valueToDraw = NahimicSettingsBaseControl.Scale(SettingsValue, SettingsMinimum, SettingsMaximum, PART_NSSlider.Minimum, PART_NSSlider.Maximum);

            DoubleAnimation val = new DoubleAnimation();
            val.From = PART_NSSlider.Value;
            val.To = valueToDraw;
            val.Duration = new Duration(TimeSpan.FromMilliseconds(80));
            val.Completed += delegate
            {
                // A finished animation still holds the value: hand it to the slider, then let go.
                PART_NSSlider.Value = valueToDraw;
                PART_NSSlider.BeginAnimation(Slider.ValueProperty, null);
                IsBlind = false;
                IsMuted = false;
            };
            PART_NSSlider.BeginAnimation(Slider.ValueProperty, val);
        }

        /// <summary>
        /// Needs PART_NSSlider, which OnApplyTemplate sets. It subscribes first, reads NSetting's
        /// traits and value, configures the slider range and hooks its events, then sets the
        /// slider's value. Because ValueChanged is already hooked at that point, the assignment
        /// raises NSSlider_ValueChanged, which writes the scaled value back to the setting unless
        /// IsMuted is set.
        /// </summary>
        private void NahimicSettingsBaseControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SubscribeToNSetting();

                float defaultValue = 0;
                float minValue = 0;
                float maxValue = 0;
                NahimicSettingsBaseControl.s_NahimicSettings.GetFloatTraits(NSetting, out defaultValue, out minValue, out maxValue);
                SettingsDefault = defaultValue;
                SettingsMinimum = minValue;
                SettingsMaximum = maxValue;

                float value = 0;
                NahimicSettingsBaseControl.s_NahimicSettings.GetFloatSetting(NSetting, out value);

                // Both still 0 means neither was set, so the slider spans the setting's own range;
                // any other pair is used as given and Scale maps between the two ranges.
                if (Minimum == 0 && Maximum == 0)
                {
                    Minimum = SettingsMinimum;
                    Maximum = SettingsMaximum;
                }

                PART_NSSlider.Minimum = Minimum;
                PART_NSSlider.Maximum = Maximum;
                PART_NSSlider.Orientation = Orientation;
                PART_NSSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(NSSlider_ValueChanged);
                PART_NSSlider.PreviewMouseUp += new MouseButtonEventHandler(NSSlider_MouseUp);
                PART_NSSlider.PreviewMouseDown += new MouseButtonEventHandler(NSSlider_MouseDown);

                PART_NSSlider.Value = NahimicSettingsBaseControl.Scale(value, SettingsMinimum, SettingsMaximum, PART_NSSlider.Minimum, PART_NSSlider.Maximum);



                // Reuses the three locals for the meter setting's traits, since NSetting's have
                // already been copied into fields.
                NahimicSettingsBaseControl.s_NahimicSettings.GetFloatTraits(VUMeterNSetting, out defaultValue, out minValue, out maxValue);


                VUMeterSettingsDefault = defaultValue;
                VUMeterSettingsMinimum = minValue;
                VUMeterSettingsMaximum = maxValue;

                PART_NSSlider.MinLevel = minValue;
                PART_NSSlider.MaxLevel = maxValue;
                PART_NSSlider.Level = minValue;

                // Start VUMeter update
                NahimicSettingsSliderVUMeter.vumeterTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                // The lock makes adding the handler, testing the counter and incrementing it one
                // step with respect to Unloaded's matching steps.
                lock (vumeterTimer)
                {
                    vumeterTimer.Tick += new EventHandler(UpdateVumeter);

                    // Only the first counted instance starts the timer and enables
                    // NS_SETTING_VOICE_UI; later ones only add their tick handler.
                    if (NahimicSettingsSliderVUMeter.instanceCounter == 0)
                    {
                        NahimicSettingsSliderVUMeter.vumeterTimer.Start();
                        NahimicSettingsBaseControl.s_NahimicSettings.SetBoolSetting(ENahimicSetting.NS_SETTING_VOICE_UI, true);
                    }
                    NahimicSettingsSliderVUMeter.instanceCounter++;
                    isCounted = true;
                }

            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Steps after the failing call are left undone; if the throw came before the
                // counter step, isCounted stays false, so Unloaded will not decrement the counter.
                Console.Out.WriteLine("Error ! Not supported settings: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Reverses Loaded. Removing a new delegate for the same method and target removes this
        /// instance's tick handler. Only a counted instance decrements, and the one that brings the
        /// count to 0 stops the timer and turns NS_SETTING_VOICE_UI off. After that it unsubscribes
        /// and detaches the slider handlers.
        /// </summary>
        private void NahimicSettingsBaseControl_Unloaded(object sender, RoutedEventArgs e)
        {
            lock (vumeterTimer)
            {
                vumeterTimer.Tick -= new EventHandler(UpdateVumeter);
                if (isCounted)
                {
                    isCounted = false;
                    NahimicSettingsSliderVUMeter.instanceCounter--;
                    if (NahimicSettingsSliderVUMeter.instanceCounter == 0)
                    {
                        NahimicSettingsSliderVUMeter.vumeterTimer.Stop();
                        NahimicSettingsBaseControl.s_NahimicSettings.SetBoolSetting(ENahimicSetting.NS_SETTING_VOICE_UI, false);
                    }
                }
            }
            UnsubscribeFromNSetting();
            PART_NSSlider.ValueChanged -= new RoutedPropertyChangedEventHandler<double>(NSSlider_ValueChanged);
            PART_NSSlider.PreviewMouseUp -= new MouseButtonEventHandler(NSSlider_MouseUp);
            PART_NSSlider.PreviewMouseDown -= new MouseButtonEventHandler(NSSlider_MouseDown);

            // Drops outside subscribers too, so a control that is loaded again raises ValueChanged
            // to no one until they subscribe again.
            ValueChanged = null;
        }

        /// <summary>
        /// Each press sets IsBlind and advances the count that pending release threads compare
        /// against.
        /// </summary>
        private void NSSlider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            IsBlind = true;
            mouseDownCount++;
        }

        private void NSSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Keeps IsBlind set for 300 ms after release, so echoed updates do not move the thumb,
            // then clears it on the UI thread unless the slider was pressed again.
            int releasedDownCount = mouseDownCount;
            Thread blindThread = new Thread(() =>
            {
                if (this != null)
                {
                    Thread.Sleep(300);
                    // Invoke blocks this thread until the UI thread runs the check, so IsBlind and
                    // mouseDownCount are only touched there. For example, a press makes the count
                    // 1 and the release captures 1; a second press within 300 ms makes it 2, the
                    // check finds 2 ≠ 1, and IsBlind stays set.
                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() =>
                    {
                        if (mouseDownCount == releasedDownCount)
                        {
                            IsBlind = false;
                        }
                    }));
                }
            });
            blindThread.Start();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Takes the templated slider only when it is a SliderLevel; otherwise PART_NSSlider
            // keeps the value it already had.
            SliderLevel slider = GetTemplateChild("PART_NSSlider") as SliderLevel;
            if (slider != null)
            {
                PART_NSSlider = slider;
            }
        }
    }
}
