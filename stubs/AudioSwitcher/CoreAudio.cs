// Stand-in for the AudioSwitcher.AudioApi.CoreAudio library, which NuGet doesn't serve here. It holds
// only what Advance Dimmer calls, and hands the work on to NAudio.Wasapi's Core Audio endpoints.
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        public IEnumerable<CoreAudioDevice> GetPlaybackDevices()
        {
            return new MMDeviceEnumerator()
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(device => new CoreAudioDevice(device))
                .ToList();
        }
    }

    public class CoreAudioDevice
    {
        private readonly MMDevice device;

        internal CoreAudioDevice(MMDevice device)
        {
            this.device = device;
        }

        public DeviceState State => device.State;

        public string FullName => device.FriendlyName;

        // 0 to 100, as the endpoint's master volume scalar (0 to 1) times 100.
        public double Volume
        {
            get => device.AudioEndpointVolume.MasterVolumeLevelScalar * 100;
            set => device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(value / 100);
        }
    }
}
