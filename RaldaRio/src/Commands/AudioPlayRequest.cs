/*
 * Declares a command for the audio-play message whose only constructor runs the base constructor
 * and then throws NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class AudioPlayRequest : Command
    {
        public AudioPlayRequest() : base(RBA_SDK.MESSAGE_ID.M72_AUDIO_PLAY)
        {
            throw new NotImplementedException("'AudioPlayRequest' [MESSAGE_ID.M72_AUDIO_PLAY].");
        }
    }
}
