/*
 * Seats a rider beside the local driver and puts a walkie-talkie holder 60 m away. After 120
 * frames it checks each voice source: the rider is heard in place, and the far player comes over
 * the radio.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The game's voice pass, as the truck's frame loop calls it, with the local player seated.
public class VoiceTests
{
    [Fact]
    public void OccupantsHearEachOtherInPlaceAndTheOutsideWalkieOverTheRadio()
    {
        var s = new PlayerTruckScene();
        // Each speaker is a controlled player talking into a walkie, with a voice source and an
        // enabled high-pass filter. The filter starts on so the test can see whether the voice
        // pass turns it off.
        PlayerControllerB Speaker(string name, Vector3 at)
        {
            var p = new GameObject(name).AddComponent<PlayerControllerB>();
            p.transform.position = at;
            p.isPlayerControlled = true;
            p.speakingToWalkieTalkie = true;
            p.currentVoiceChatAudioSource = p.gameObject.AddComponent<AudioSource>();
            p.gameObject.AddComponent<AudioHighPassFilter>().enabled = true;
            return p;
        }
        PlayerControllerB rider = Speaker("Rider", new Vector3(-4f, 0f, 2f)), far = Speaker("Far", new Vector3(60f, 0f, 0f));
        far.holdingWalkieTalkie = true;
        try
        {
            s.Round.allPlayerScripts = new[] { s.Player, rider, far };
            s.Rig.BoardDriver();
            s.Truck.NetSeat(1, rider); // the other occupant is seated by the network
            FrameLoop.Step(120);
            // The rider is heard in place: the filter is off and the source is fully 3D
            // (spatialBlend 1). The far player keeps the radio sound: the filter stays on and the
            // source is 2D (spatialBlend 0).
            Assert.False(rider.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>().enabled);
            Assert.Equal(1f, rider.currentVoiceChatAudioSource.spatialBlend);
            Assert.True(far.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>().enabled);
            Assert.Equal(0f, far.currentVoiceChatAudioSource.spatialBlend);
            // The seated local player is not marked as holding a walkie-talkie.
            Assert.False(s.Player.holdingWalkieTalkie);
        }
        finally
        {
            Object.Destroy(rider.gameObject); Object.Destroy(far.gameObject);
            s.Dispose();
        }
    }
}
