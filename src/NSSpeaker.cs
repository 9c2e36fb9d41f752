using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// One speaker of a layout: its angle setting, its button and its demo sound.
    /// </summary>
    public class NSSpeaker
    {
        /// <summary>
        /// The channel of each angle setting, as a bit of the audio channel masks that EAudioMask
        /// and the devices use; a device orders its channels by these bits.
        /// </summary>
        private static readonly Dictionary<ENahimicSetting, int> s_ChannelBits = new Dictionary<ENahimicSetting, int>
        {
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE, 0x1 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE, 0x2 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_CENTER_PHASE_ANGLE, 0x4 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE, 0x10 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE, 0x20 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_LEFT_PHASE_ANGLE, 0x200 },
            { ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_RIGHT_PHASE_ANGLE, 0x400 },
        };

        private static readonly TimeSpan s_DemoSoundLength = TimeSpan.FromMilliseconds(500);

        private WasapiOut m_Output;

        public NSSpeaker()
        {
            NSAudioMask = EAudioMask.NSETTING_AUDIO_MASK_ALL_7ChDolby;
            NSMinimumAngle = -Math.PI;
            NSMaximumAngle = Math.PI;
        }

        public ENahimicSetting NSAudioChannelSetting { get; set; }
        public EAudioMask NSAudioMask { get; set; }
        public NahimicSettingsSpeakerButton NSSpeakerButton { get; set; }
        public string MMDeviceId { get; set; }

        /// <summary>
        /// In radians, -PI..PI; NSMinimumAngle and NSMaximumAngle bound a drag.
        /// </summary>
        public double NSAngle { get; set; }
        public double NSMinimumAngle { get; set; }
        public double NSMaximumAngle { get; set; }

        /// <summary>
        /// Writes the angle to the speaker's setting, which holds degrees.
        /// </summary>
        public void SetSpeakerAngleSetting(double radians)
        {
            NahimicSettingsBaseControl.s_NahimicSettings.SetFloatSetting(NSAudioChannelSetting, (float)(radians * (180.0 / Math.PI)));
        }

        public void Play()
        {
            StartAudio(false);
        }

        public void StartLoopAudio()
        {
            StartAudio(true);
        }

        public void StopLoopAudio()
        {
            if (m_Output != null)
            {
                m_Output.Dispose();
                m_Output = null;
            }
        }

        /// <summary>
        /// Plays pink noise on this speaker's channel of the device, briefly or until stopped. A
        /// device that has no such channel plays nothing.
        /// </summary>
        private void StartAudio(bool loop)
        {
            StopLoopAudio();

            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDevice device = string.IsNullOrEmpty(MMDeviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(MMDeviceId);
            WaveFormat mixFormat = device.AudioClient.MixFormat;
            int channels = mixFormat.Channels;
            int sampleRate = mixFormat.SampleRate;
            int deviceMask = device.Properties.Contains(PropertyKeys.PKEY_AudioEndpoint_PhysicalSpeakers)
                ? Convert.ToInt32(device.Properties[PropertyKeys.PKEY_AudioEndpoint_PhysicalSpeakers].Value)
                : (int)NSAudioMask;

            int channelBit = s_ChannelBits[NSAudioChannelSetting];
            int channel = 0;
            for (int lowerBits = deviceMask & (channelBit - 1); lowerBits != 0; lowerBits &= lowerBits - 1)
            {
                ++channel;
            }
            if ((deviceMask & channelBit) == 0 || channel >= channels)
            {
                return;
            }

            ISampleProvider noise = new SignalGenerator(sampleRate, 1) { Type = SignalGeneratorType.Pink, Gain = 0.2 };
            ISampleProvider silence = new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1)).ToSampleProvider();
            MultiplexingSampleProvider routed = new MultiplexingSampleProvider(new[] { noise, silence }, channels);
            for (int output = 0; output < channels; output++)
            {
                routed.ConnectInputToOutput(output == channel ? 0 : 1, output);
            }

            m_Output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            m_Output.Init(loop ? routed : routed.Take(s_DemoSoundLength));
            m_Output.Play();
        }
    }
}
