// Stand-in for the settings service's interop library: the speaker layouts, as channel masks
// whose bits name the channels in the order that audio devices use.
namespace NahimicSettingsIPCLib
{
    public enum EAudioMask
    {
        NSETTING_AUDIO_MASK_STEREO = 0x3,
        NSETTING_AUDIO_MASK_ALL_2ChDolby = 0x33,
        NSETTING_AUDIO_MASK_ALL_5ChDolby = 0x3F,
        NSETTING_AUDIO_MASK_ALL_7ChDolby = 0x63F
    }
}
