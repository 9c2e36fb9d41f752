/*
 * A WPF control that places speaker buttons around a circular canvas at angles read from
 * per-channel float settings, lets the user drag them around the circle, and writes each new angle
 * back. On Loaded it creates a default speaker list if none was given, pairs each speaker with the
 * template button for its audio mask and channel, and shows only the speakers whose mask equals
 * NSAudioMask. Stored angles are degrees in the settings and radians in NSSpeaker.NSAngle.
 * UpdateSpeakerAngle is the single path that both writes the setting and moves the button. A mouse
 * press starts a 120 ms timer on a worker thread that switches the button into drag mode on the
 * dispatcher. Mouse moves then map the pointer to an angle, clamp it, and can mirror it onto the
 * paired speaker. OnApplyTemplate must fill the PART_ fields before Loaded uses them, and Loaded
 * forces this when it has not happened yet.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
	[TemplatePart(Name = "PART_NSSpeakerFL", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NSSpeakerFC", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NSSpeakerRL", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NSSpeakerRR", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NSSpeakerFR", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NSSpeakerSR", Type = typeof(NahimicSettingsSpeakerButton))]
	[TemplatePart(Name = "PART_NS3DCanvas", Type = typeof(Canvas))]
	[TemplatePart(Name = "PART_NSSpeakerSL", Type = typeof(NahimicSettingsSpeakerButton))]
	public partial class NahimicSettings3DSpeakers : NahimicSettingsBaseControl
	{
		/// <summary>
		/// Shows the speakers whose own mask equals the new value and hides the rest. Bindings and
		/// styles call SetValue directly and skip this CLR setter, so the refresh below only runs
		/// when code assigns the property. It walks NSSpeakers, which Loaded fills when none was
		/// supplied.
		/// </summary>
		public EAudioMask NSAudioMask
		{
            get { return (EAudioMask)GetValue(NSAudioMaskProperty); }
			set
			{
				SetValue(NSAudioMaskProperty, value);
                foreach (NSSpeaker speaker in NSSpeakers)
                {
                    // Speakers with no button attached are skipped. In this class the pairing is
                    // made in Loaded.
                    NahimicSettingsSpeakerButton speakerbutton = speaker.NSSpeakerButton;
                    if (speakerbutton != null)
                    {
                        // Settings hold degrees and NSAngle holds radians. For example, 30 degrees
                        // becomes 30 × π/180 ≈ 0.5236.
                        if (value == speaker.NSAudioMask)
                        {
                            speakerbutton.Visibility = Visibility.Visible;

                            speaker.MMDeviceId = MMDeviceID;

                            float angle = 0;
                            NahimicSettingsBaseControl.s_NahimicSettings.GetFloatSetting(speaker.NSAudioChannelSetting, out angle);
                            double radAngle = angle * (Math.PI / 180.0);
                            speaker.NSAngle = radAngle;
                            // Besides placing the button, UpdateSpeakerAngle writes the angle back
                            // through SetSpeakerAngleSetting.
                            UpdateSpeakerAngle(speaker);
                        }
                        else
                        {
                            // Hidden keeps the button's layout slot and its event handlers. A
                            // later mask change only needs to flip visibility.
                            speakerbutton.Visibility = Visibility.Hidden;
                        }
                    }
                }
			}
		}

		/// <summary>
		/// Only gates the start of a drag in the mouse-down handler. Quick-click playback works
		/// either way.
		/// </summary>
		public bool NSSpeakersDraggable {
            get { return (bool)GetValue(NSSpeakersDraggableProperty); }
            set { SetValue(NSSpeakersDraggableProperty, value); }
		}
        /// <summary>
        /// Speaker models. Each one pairs a channel setting with a button once Loaded has run, and
        /// the drag, click and notify handlers all search this list.
        /// </summary>
        public NSSpeakerList NSSpeakers
		{
            get { return (NSSpeakerList)GetValue(NSSpeakersProperty); }
            set { SetValue(NSSpeakersProperty, value); }
		}
        /// <summary>
        /// Distance from the canvas centre to each button centre. Loaded sizes the canvas to 2r +
        /// 10, so r = 100 gives a 210 × 210 canvas centred at (105, 105). The registered default is
        /// 0, which stacks every button on the centre.
        /// </summary>
        public double NSSpeakersRadius
		{
            get { return (double)GetValue(NSSpeakersRadiusProperty); }
            set { SetValue(NSSpeakersRadiusProperty, value); }
		}
		public string MMDeviceID
		{
			get
			{
                return (string)GetValue(MMdeviceIDProperty);
			}
			// Pushes the new device id to every speaker in NSSpeakers. As with NSAudioMask, only
			// code that goes through this setter triggers the push.
			set
			{
                SetValue(MMdeviceIDProperty, value);
				UpdateSpeakersMMdevice();
			}
        }

        /// <summary>
        /// A plain field, not a dependency property. When true, dragging a left or right speaker
        /// sets its partner to the negated angle.
        /// </summary>
        public bool Symmetry;
        /// <summary>
        /// Set in Loaded from the canvas size. Button placement and ComputeMouseAngle share this
        /// origin, which keeps them inverse to each other.
        /// </summary>
        private Point canvasCenter;
        /// <summary>
        /// Set by OnApplyTemplate. Loaded reads it so it can force the template before touching
        /// PART_ fields.
        /// </summary>
        private bool IsTemplateApplied;

		public NahimicSettings3DSpeakers()
		{
			this.InitializeComponent();
            this.IsAcceptAllSettings = true;
			IsTemplateApplied = false;
		}

		/// <summary>
		/// Setup runs with serialize-on-write turned off and IsBlind raised. Both are restored in
		/// the finally block, even when a COMException from the settings store ends the setup
		/// early.
		/// </summary>
		private void NahimicSettingsBaseControl_Loaded(object sender, RoutedEventArgs e)
		{
			SubscribeToNSetting();
			NahimicSettingsBaseControl.s_NahimicSettings.SerializeOnWrite(false);
			IsBlind = true;
			try
			{
				// PART_ fields are only guaranteed to be filled after OnApplyTemplate, and the
				// code below dereferences them.
				if (!IsTemplateApplied)
				{
					this.ApplyTemplate();
				}

				// The extra 10 units are added to the diameter on each axis. The centre is
				// computed from the final size, so it sits at radius + 5.
				PART_NS3DCanvas.Height = NSSpeakersRadius * 2 + 10;
				PART_NS3DCanvas.Width = NSSpeakersRadius * 2 + 10;
                canvasCenter = new Point(PART_NS3DCanvas.Width / 2, PART_NS3DCanvas.Height / 2);


                // Every layout's buttons are wired, 18 in all across the 7.1, 5.1, 4.0 and 2.0
                // sets, whatever the current mask. A later mask change therefore needs no
                // rewiring.
                PART_NSSpeakerFL71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFL71.Click += NSSpeaker_Click;
                PART_NSSpeakerFL71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFL71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFR71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFR71.Click += NSSpeaker_Click;
                PART_NSSpeakerFR71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFR71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFC71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFC71.Click += NSSpeaker_Click;
                PART_NSSpeakerFC71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFC71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRL71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRL71.Click += NSSpeaker_Click;
                PART_NSSpeakerRL71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRL71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRR71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRR71.Click += NSSpeaker_Click;
                PART_NSSpeakerRR71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRR71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerSL71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerSL71.Click += NSSpeaker_Click;
                PART_NSSpeakerSL71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerSL71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerSR71.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerSR71.Click += NSSpeaker_Click;
                PART_NSSpeakerSR71.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerSR71.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFL51.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFL51.Click += NSSpeaker_Click;
                PART_NSSpeakerFL51.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFL51.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFR51.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFR51.Click += NSSpeaker_Click;
                PART_NSSpeakerFR51.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFR51.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFC51.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFC51.Click += NSSpeaker_Click;
                PART_NSSpeakerFC51.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFC51.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRL51.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRL51.Click += NSSpeaker_Click;
                PART_NSSpeakerRL51.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRL51.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRR51.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRR51.Click += NSSpeaker_Click;
                PART_NSSpeakerRR51.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRR51.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFL40.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFL40.Click += NSSpeaker_Click;
                PART_NSSpeakerFL40.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFL40.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFR40.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFR40.Click += NSSpeaker_Click;
                PART_NSSpeakerFR40.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFR40.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRL40.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRL40.Click += NSSpeaker_Click;
                PART_NSSpeakerRL40.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRL40.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerRR40.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerRR40.Click += NSSpeaker_Click;
                PART_NSSpeakerRR40.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerRR40.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFL20.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFL20.Click += NSSpeaker_Click;
                PART_NSSpeakerFL20.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFL20.PreviewMouseUp += NSSPeaker_MouseUp;

                PART_NSSpeakerFR20.PreviewMouseMove += NSSpeaker_MouseMove;
                PART_NSSpeakerFR20.Click += NSSpeaker_Click;
                PART_NSSpeakerFR20.PreviewMouseDown += NSSPeaker_MouseDown;
                PART_NSSpeakerFR20.PreviewMouseUp += NSSPeaker_MouseUp;


                // The default list holds seven speakers with only their channel setting assigned.
                // Their mask and other values are whatever NSSpeaker starts with.
                if (NSSpeakers == null)
                {
                    //Create default list of speaker
                    NSSpeakers = new NSSpeakerList();
                    NSSpeaker speaker;

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);
                    
                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_CENTER_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_LEFT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);

                    speaker = new NSSpeaker();
                    speaker.NSAudioChannelSetting = ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_RIGHT_PHASE_ANGLE;
                    NSSpeakers.Add(speaker);
                }

                //Foreach speaker from NSSpeakers, get graphical NSSpeakerButton
                NahimicSettingsSpeakerButton speakerbutton;
                // The link runs both ways. speaker.NSSpeakerButton serves getSpeakerFromButton and
                // the NSAudioMask setter, and button.Speaker serves the mouse-move handler.
                foreach (NSSpeaker speaker in NSSpeakers)
                {
                    speakerbutton = getButtonFromSpeaker(speaker);
                    speaker.NSSpeakerButton = speakerbutton;
                    speakerbutton.Speaker = speaker;

                    // Same logic as the NSAudioMask setter, repeated here so the initial state
                    // matches the mask set before load.
                    if (NSAudioMask == speaker.NSAudioMask)
                    {
                        speaker.MMDeviceId = MMDeviceID;

                        float angle = 0;
                        NahimicSettingsBaseControl.s_NahimicSettings.GetFloatSetting(speaker.NSAudioChannelSetting, out angle);
                        double radAngle = angle * (Math.PI / 180.0);
                        speaker.NSAngle = radAngle;
                        UpdateSpeakerAngle(speaker);

                        speakerbutton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        speakerbutton.Visibility = Visibility.Hidden;
                    }
                }
			}
            catch (COMException) { }
            finally
            {
			NahimicSettingsBaseControl.s_NahimicSettings.SerializeOnWrite(true);
			IsBlind = false;
            }
		}

		/// <summary>
		/// Called only from the MMDeviceID setter. Every speaker, visible or hidden, gets the same
		/// device id.
		/// </summary>
		private void UpdateSpeakersMMdevice()
		{
            foreach (NSSpeaker speaker in NSSpeakers)
            {
                speaker.MMDeviceId = MMDeviceID;
            }
		}

		/// <summary>
		/// Detaches handlers only from buttons that are direct children of PART_NS3DCanvas, found
		/// by OfType filtering.
		/// </summary>
		private void NahimicSettingsBaseControl_Unloaded(object sender, RoutedEventArgs e)
		{
			UnsubscribeFromNSetting();
            // Loaded adds these handlers each time it runs.
            foreach (NahimicSettingsSpeakerButton speakerButton in PART_NS3DCanvas.Children.OfType<NahimicSettingsSpeakerButton>())
            {
                speakerButton.PreviewMouseMove -= NSSpeaker_MouseMove;
                speakerButton.Click -= NSSpeaker_Click;
                speakerButton.PreviewMouseDown -= NSSPeaker_MouseDown;
                speakerButton.PreviewMouseUp -= NSSPeaker_MouseUp;
            }
		}

        /// <summary>
        /// Reacts to a changed setting by refreshing the first speaker whose channel setting
        /// matches, because the loop breaks after one. The inequality check matters because
        /// UpdateSpeakerAngle writes the setting again. For example, a notified 45 degrees becomes
        /// 0.7854 rad, and if the speaker already holds that value nothing is rewritten.
        /// </summary>
        public override void Notify(ENahimicSetting eSetting)
        {
            IsBlind = true;
            foreach (NSSpeaker speaker in NSSpeakers)
            {
                if (eSetting == speaker.NSAudioChannelSetting)
                {
                    float angle = 0;
                    NahimicSettingsBaseControl.s_NahimicSettings.GetFloatSetting(eSetting, out angle);
                    double radAngle = angle * (Math.PI / 180.0);
                    if (speaker.NSAngle != radAngle)
                    {
                        speaker.NSAngle = radAngle;
                        UpdateSpeakerAngle(speaker);
                    }
                    break;
                }
            }
            IsBlind = false;
        }

        /// <summary>
        /// Static, so every instance shares one last-press time in milliseconds. Int subtraction in
        /// the default unchecked context still gives the right gap when Environment.TickCount
        /// wraps.
        /// </summary>
        static int tickCount = 0;

        /// <summary>
        /// Marks the press immediately, then decides after 120 ms whether it is a drag. Each press
        /// starts a new thread that only sleeps and then marshals back to the UI thread.
        /// </summary>
        private void NSSPeaker_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (NSSpeakersDraggable)
            {
                NahimicSettingsSpeakerButton speakerButton = (NahimicSettingsSpeakerButton)sender;
                NSSpeaker speaker = getSpeakerFromButton(speakerButton);
                speakerButton.IsDragging = true;

                Thread dragTimer = new Thread(delegate()
                    {
                        if (this != null)
                        {
                            //Mouse down, start timer of 120ms
                            Thread.Sleep(120); // Pausing the timer thread alone for 120ms

                            // Dispatcher.Invoke runs the lambda on the UI thread, where the button
                            // and the cursor can be touched. The worker thread blocks until it
                            // completes.
                            Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Action(() =>
                                {
                                    //If user is still keeping the button pressed, initiate drag
                                    if (speakerButton.IsDragging)
                                    {
                                        speakerButton.IsMovable = true;
                                        Mouse.OverrideCursor = Cursors.None;
                                        speaker.StartLoopAudio();
                                    }
                                }));
                        }
                    });
                dragTimer.Start();
            }
            // Recorded even when dragging is disabled, because the click handler's 400 ms test
            // depends on it.
            tickCount = Environment.TickCount;
        }

        /// <summary>
        /// Ends any drag state. A release within 120 ms clears IsDragging first, so the pending
        /// timer callback finds it false and does nothing.
        /// </summary>
        private void NSSPeaker_MouseUp(object sender, MouseButtonEventArgs e)
        {
            NahimicSettingsSpeakerButton speakerButton = (NahimicSettingsSpeakerButton)sender;
            NSSpeaker speaker = getSpeakerFromButton(speakerButton);
            speakerButton.IsDragging = false;
            speakerButton.IsMovable = false;
            Mouse.OverrideCursor = null;
            speaker.StopLoopAudio();
        }

        /// <summary>
        /// Marked handled, then playback happens only for a short press. A press at 10000 ms
        /// clicked at 10250 gives 250 ≤ 400 and plays. Clicked at 10600 it gives 600 and returns.
        /// PreviewMouseUp has already reset the drag state before Click arrives.
        /// </summary>
        private void NSSpeaker_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            int ticks = Environment.TickCount;

            if ((ticks - tickCount) > 400)
            {
                return;
            }

            NahimicSettingsSpeakerButton speakerButton = (NahimicSettingsSpeakerButton)sender;
            NSSpeaker speaker = getSpeakerFromButton(speakerButton);

            speakerButton.IsDragging = false;
            speakerButton.IsMovable = false;
            Mouse.OverrideCursor = null;
            speaker.Play();
        }

        private void UpdateSpeakerAngle(NSSpeaker speaker)
        {
            // Writes the setting first, then redraws.
            double speakerAngle = speaker.NSAngle;

            speaker.SetSpeakerAngleSetting(speakerAngle);

            //Update speaker graphic
            NahimicSettingsSpeakerButton speakerButton = speaker.NSSpeakerButton;
            
            // Trace for stored 0: negate gives 0, minus π/2 gives −π/2, so cos = 0 and sin = −1
            // put the button at (cx, cy − r), the top of the circle. Stored −π/2 becomes 0 and
            // lands at (cx + r, cy).
            speakerAngle = -speakerAngle; //convert from nahimic space to screenspace

            // The 3D speaker angles are stored from -PI to PI (0 front, -PI/2 left, +PI/2 right)
            // Convert this angle into screen space angle
            speakerAngle -= Math.PI / 2; 

            //Angle is in radiant, convert speaker angle to degrees to apply rotation
            double angle = speakerAngle * (180 / Math.PI); 
            // The screen angle in degrees plus 180 sets the button's rotation. For stored 0 the
            // screen angle is −90°, so the rotation is 90°. A layout transform changes the
            // button's measured size, which affects the centring below.
            speakerButton.LayoutTransform = new RotateTransform(angle + 180, 0, 0); //Rotate button

            Point speakerPoint = new Point(canvasCenter.X + NSSpeakersRadius * Math.Cos(speakerAngle),
                canvasCenter.Y + NSSpeakersRadius * Math.Sin(speakerAngle));

            // ActualWidth and ActualHeight are 0 until the button has been laid out. Before that,
            // the button's top-left corner, rather than its centre, sits on the computed point.
            Canvas.SetLeft(speakerButton, speakerPoint.X - speakerButton.ActualWidth / 2);
            Canvas.SetTop(speakerButton, speakerPoint.Y - speakerButton.ActualHeight / 2);
            // Canvas gives Left precedence over Right and Top precedence over Bottom, so the
            // position comes from the two lines above.
            Canvas.SetRight(speakerButton, 0);
            Canvas.SetBottom(speakerButton, 0);

            // Shows the stored angle in whole degrees, truncated toward zero. 0.5 rad ≈ 28.6°
            // shows 28, and −0.7854 rad shows −45.
            speakerButton.Content = (int)(speaker.NSAngle * (180 / Math.PI));
		}

        /// <summary>
        /// Plays every speaker with the given channel setting, not just the first.
        /// </summary>
        private void PlaySpeakerDemoSound(ENahimicSetting eAudioChannelSetting)
		{
            foreach (NSSpeaker speaker in NSSpeakers)
            {
                if (speaker.NSAudioChannelSetting == eAudioChannelSetting)
                {
                    speaker.Play();
                }
            }
		}

        /// <summary>
        /// Looks up the button by audio mask first, then by channel setting. Any pair not listed,
        /// such as the 5.1 mask with a side channel or a mask outside these four, returns null.
        /// </summary>
        private NahimicSettingsSpeakerButton getButtonFromSpeaker(NSSpeaker speaker)
        {
            NahimicSettingsSpeakerButton speakerButton = null;

            EAudioMask eAudioMask = speaker.NSAudioMask;
            switch (eAudioMask)
            {
                case EAudioMask.NSETTING_AUDIO_MASK_STEREO: //(2.0)
                    switch (speaker.NSAudioChannelSetting)
                    {
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFL20; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFR20;
                            break;
                    }
                    break;
                case EAudioMask.NSETTING_AUDIO_MASK_ALL_2ChDolby: //(4.0)
                    switch (speaker.NSAudioChannelSetting)
                    {
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFL40; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFR40; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRL40; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRR40; 
                            break;
                    }
                    break;
                case EAudioMask.NSETTING_AUDIO_MASK_ALL_5ChDolby: //(5.1)
                    switch (speaker.NSAudioChannelSetting)
                    {
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFL51; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFR51; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_CENTER_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFC51; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRL51; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRR51; 
                            break;
                    }
                    break;
                case EAudioMask.NSETTING_AUDIO_MASK_ALL_7ChDolby: //(7.1)
                    switch (speaker.NSAudioChannelSetting)
                    {
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFL71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFR71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_CENTER_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerFC71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRL71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerRR71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_LEFT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerSL71; 
                            break;
                        case ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_RIGHT_PHASE_ANGLE:
                            speakerButton = PART_NSSpeakerSR71; 
                            break;
                    }
                    break;
            }

			return speakerButton;
		}

        /// <summary>
        /// Searches by button reference and returns null when no speaker holds this button.
        /// </summary>
        private NSSpeaker getSpeakerFromButton(NahimicSettingsSpeakerButton speakerButton)
        {
            foreach (NSSpeaker speaker in NSSpeakers)
            {
                if (speaker.NSSpeakerButton == speakerButton)
                {
                    return speaker;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first speaker with the given channel setting, or null if there is none.
        /// </summary>
        private NSSpeaker getSpeakerFromSetting(ENahimicSetting eAudioChannelSetting)
        {
            foreach (NSSpeaker speaker in NSSpeakers)
            {
                if (speaker.NSAudioChannelSetting == eAudioChannelSetting)
                {
                    return speaker;
                }
            }
            return null;
        }

        /// <summary>
        /// Fires on every hover as well, but only acts once the drag timer has set IsMovable.
        /// </summary>
        private void NSSpeaker_MouseMove(object sender, MouseEventArgs e)
		{
            NahimicSettingsSpeakerButton speakerButton = (NahimicSettingsSpeakerButton)sender;
			if (speakerButton.IsMovable)
			{
				// Clamped to the speaker's limits. With max 1.0 and min −1.0, a mouse angle of 1.2
				// becomes 1.0. If the minimum exceeds the maximum, the minimum wins.
				double angle = ComputeMouseAngle();
				angle = Math.Min(angle, speakerButton.Speaker.NSMaximumAngle);
				angle = Math.Max(angle, speakerButton.Speaker.NSMinimumAngle);
				speakerButton.Speaker.NSAngle = angle;
				UpdateSpeakerAngle(speakerButton.Speaker);

				// Pairs are chosen by the button's Name, so these strings must match the template
				// part names. Centre buttons have no partner, and any other name throws. The
				// partner gets the exact negation, which does not pass through its own min/max
				// clamp.
				if (Symmetry)
				{
					switch (speakerButton.Name)
					{
						case "PART_NSSpeakerFC71":
						case "PART_NSSpeakerFC51":
							break;
						case "PART_NSSpeakerFL71":
							{
								PART_NSSpeakerFR71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFR71.Speaker);
								break;
							}
						case "PART_NSSpeakerFR71":
							{
								PART_NSSpeakerFL71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFL71.Speaker);
								break;
							}
						case "PART_NSSpeakerRL71":
							{
								PART_NSSpeakerRR71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRR71.Speaker);
								break;
							}
						case "PART_NSSpeakerRR71":
							{
								PART_NSSpeakerRL71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRL71.Speaker);
								break;
							}
						case "PART_NSSpeakerSL71":
							{
								PART_NSSpeakerSR71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerSR71.Speaker);
								break;
							}
						case "PART_NSSpeakerSR71":
							{
								PART_NSSpeakerSL71.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerSL71.Speaker);
								break;
							}
						case "PART_NSSpeakerFL51":
							{
								PART_NSSpeakerFR51.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFR51.Speaker);
								break;
							}
						case "PART_NSSpeakerFR51":
							{
								PART_NSSpeakerFL51.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFL51.Speaker);
								break;
							}
						case "PART_NSSpeakerRL51":
							{
								PART_NSSpeakerRR51.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRR51.Speaker);
								break;
							}
						case "PART_NSSpeakerRR51":
							{
								PART_NSSpeakerRL51.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRL51.Speaker);
								break;
							}
						case "PART_NSSpeakerFL40":
							{
								PART_NSSpeakerFR40.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFR40.Speaker);
								break;
							}
						case "PART_NSSpeakerFR40":
							{
								PART_NSSpeakerFL40.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFL40.Speaker);
								break;
							}
						case "PART_NSSpeakerRL40":
							{
								PART_NSSpeakerRR40.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRR40.Speaker);
								break;
							}
						case "PART_NSSpeakerRR40":
							{
								PART_NSSpeakerRL40.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerRL40.Speaker);
								break;
							}
						case "PART_NSSpeakerFL20":
							{
								PART_NSSpeakerFR20.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFR20.Speaker);
								break;
							}
						case "PART_NSSpeakerFR20":
							{
								PART_NSSpeakerFL20.Speaker.NSAngle = -angle;
								UpdateSpeakerAngle(PART_NSSpeakerFL20.Speaker);
								break;
							}
						default:
							throw (new Exception("Unknowed Speaker"));
					}
				}
			}
		}

        /// <summary>
        /// Inverse of the placement in UpdateSpeakerAngle. Atan2 takes (dx, dy), so angles are
        /// measured from the downward axis, and adding π turns the top into 0 before wrapping into
        /// [−π, π]. Mouse at the top: atan2(0, −r) = π, plus π gives 2π, which wraps to 0. Mouse at
        /// the right: π/2 + π = 3π/2, which wraps to −π/2. Mouse at the left gives π/2, and at the
        /// bottom π.
        /// </summary>
        private double ComputeMouseAngle()
		{
            Point mousePosition = Mouse.GetPosition(PART_NS3DCanvas);
            double angle = Math.Atan2(mousePosition.X - canvasCenter.X,
                mousePosition.Y - canvasCenter.Y);

            angle += Math.PI;
            if (angle > Math.PI)
            {
                angle -= Math.PI * 2;
            }

            if (angle < -Math.PI)
            {
                angle += Math.PI * 2;
            }

            return angle;
		}

        /// <summary>
        /// Looks up each named part in the applied template. When a part is missing or has the
        /// wrong type, the existing field value is kept. Loaded relies on the flag set here.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            IsTemplateApplied = true;

            Canvas myPART_NS3DCanvas = GetTemplateChild("PART_NS3DCanvas") as Canvas;
            if (myPART_NS3DCanvas != null)
            {
                PART_NS3DCanvas = myPART_NS3DCanvas;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFL71 = GetTemplateChild("PART_NSSpeakerFL71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFL71 != null)
            {
                PART_NSSpeakerFL71 = myNSSpeakerFL71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFR71 = GetTemplateChild("PART_NSSpeakerFR71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFR71 != null)
            {
                PART_NSSpeakerFR71 = myNSSpeakerFR71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFC71 = GetTemplateChild("PART_NSSpeakerFC71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFC71 != null)
            {
                PART_NSSpeakerFC71 = myNSSpeakerFC71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRL71 = GetTemplateChild("PART_NSSpeakerRL71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRL71 != null)
            {
                PART_NSSpeakerRL71 = myNSSpeakerRL71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRR71 = GetTemplateChild("PART_NSSpeakerRR71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRR71 != null)
            {
                PART_NSSpeakerRR71 = myNSSpeakerRR71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerSL71 = GetTemplateChild("PART_NSSpeakerSL71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerSL71 != null)
            {
                PART_NSSpeakerSL71 = myNSSpeakerSL71;
            }

            NahimicSettingsSpeakerButton myNSSpeakerSR71 = GetTemplateChild("PART_NSSpeakerSR71") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerSR71 != null)
            {
                PART_NSSpeakerSR71 = myNSSpeakerSR71;
            }


            NahimicSettingsSpeakerButton myNSSpeakerFL51 = GetTemplateChild("PART_NSSpeakerFL51") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFL51 != null)
            {
                PART_NSSpeakerFL51 = myNSSpeakerFL51;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFR51 = GetTemplateChild("PART_NSSpeakerFR51") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFR51 != null)
            {
                PART_NSSpeakerFR51 = myNSSpeakerFR51;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFC51 = GetTemplateChild("PART_NSSpeakerFC51") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFC51 != null)
            {
                PART_NSSpeakerFC51 = myNSSpeakerFC51;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRL51 = GetTemplateChild("PART_NSSpeakerRL51") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRL51 != null)
            {
                PART_NSSpeakerRL51 = myNSSpeakerRL51;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRR51 = GetTemplateChild("PART_NSSpeakerRR51") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRR51 != null)
            {
                PART_NSSpeakerRR51 = myNSSpeakerRR51;
            }


            NahimicSettingsSpeakerButton myNSSpeakerFL40 = GetTemplateChild("PART_NSSpeakerFL40") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFL40 != null)
            {
                PART_NSSpeakerFL40 = myNSSpeakerFL40;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFR40 = GetTemplateChild("PART_NSSpeakerFR40") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFR40 != null)
            {
                PART_NSSpeakerFR40 = myNSSpeakerFR40;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRL40 = GetTemplateChild("PART_NSSpeakerRL40") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRL40 != null)
            {
                PART_NSSpeakerRL40 = myNSSpeakerRL40;
            }

            NahimicSettingsSpeakerButton myNSSpeakerRR40 = GetTemplateChild("PART_NSSpeakerRR40") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerRR40 != null)
            {
                PART_NSSpeakerRR40 = myNSSpeakerRR40;
            }


            NahimicSettingsSpeakerButton myNSSpeakerFL20 = GetTemplateChild("PART_NSSpeakerFL20") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFL20 != null)
            {
                PART_NSSpeakerFL20 = myNSSpeakerFL20;
            }

            NahimicSettingsSpeakerButton myNSSpeakerFR20 = GetTemplateChild("PART_NSSpeakerFR20") as NahimicSettingsSpeakerButton;
            if (myNSSpeakerFR20 != null)
            {
                PART_NSSpeakerFR20 = myNSSpeakerFR20;
            }

        }

		/// <summary>
		/// Registered without metadata, so the defaults are the type defaults: the zero mask, a
		/// null list, radius 0, draggable false and a null device id. No change callbacks exist, so
		/// only the CLR setters above run side effects.
		/// </summary>
		public static readonly DependencyProperty NSAudioMaskProperty = DependencyProperty.Register("NSAudioMask", typeof(EAudioMask), typeof(NahimicSettings3DSpeakers));
        public static readonly DependencyProperty NSSpeakersProperty = DependencyProperty.Register("NSSpeakers", typeof(NSSpeakerList), typeof(NahimicSettings3DSpeakers));
        public static readonly DependencyProperty NSSpeakersRadiusProperty = DependencyProperty.Register("NSSpeakersRadius", typeof(double), typeof(NahimicSettings3DSpeakers));
        public static readonly DependencyProperty NSSpeakersDraggableProperty = DependencyProperty.Register("NSSpeakersDraggable", typeof(bool), typeof(NahimicSettings3DSpeakers));
		public static readonly DependencyProperty MMdeviceIDProperty = DependencyProperty.Register("MMDeviceID", typeof(string), typeof(NahimicSettings3DSpeakers));
	}
}
