// Stand-in for small game markers and helpers (tree obstacle trigger, audio occluder, vehicle ram trigger) and the voice-chat module the ship holds (speaking state by player name).
using System.Collections.Generic;
using UnityEngine;

public class TerrainObstacleTrigger : MonoBehaviour { }
public class VehicleCollisionTrigger : MonoBehaviour { }
public class OccludeAudio : MonoBehaviour { public bool overridingLowPass; }

namespace Dissonance
{
    public class VoicePlayerState { public string Name; public bool IsSpeaking { get; set; } public VoicePlayerState(string name) { Name = name; } }
    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName { get; set; }
        public List<VoicePlayerState> Players = new List<VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }
}
