// Stand-in for SetVolumeMax.x86.dll, the helper that turns the headset jack's volume to full so the
// audio-jack reader gets enough power; it sets the volume of the stand-in endpoint (stubs/CoreAudioApi).
namespace SetVolumeMax
{
    public static class Volume
    {
        public static void SetVolumeMax()
        {
            CoreAudioApi.MMDevice.HeadsetJack.MasterVolumeLevelScalar = 1f;
        }
    }
}
