/*
 * Keeps the truck in step between host and clients over one named custom message channel. Every
 * payload starts with a Msg byte, followed by the fields that a Send helper writes and Handle
 * reads back in the same order. Tick must run repeatedly: it registers OnMessage when a new
 * messaging manager appears, makes clients send Hello until the host answers, and resets session
 * state when networking stops. Clients send only to the host; the host sends to every other
 * client. Incoming messages on the host are relayed to the remaining clients before Handle applies
 * them locally, so one client's event reaches all peers.
 */
using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Named-message channel that keeps the truck in step between host and clients.
    internal static class TruckNet
    {
        /// <summary>
        /// Every peer must register this same name, since messages sent under any other name never
        /// reach OnMessage.
        /// </summary>
        private const string Channel = "GJ_MilitaryTruck";

        /// <summary>
        /// Manager that OnMessage is registered with; Tick compares it by reference to spot a new
        /// session and clears it when listening stops.
        /// </summary>
        private static CustomMessagingManager _messaging;
        /// <summary>
        /// Time until which a client keeps sending Hello; zero stops the loop. The host sets it to
        /// zero at once, and a received Config message clears it on a client.
        /// </summary>
        private static float _helloUntil;
        /// <summary>
        /// Earliest time the next Hello may go out; it is only pushed forward after a Hello is
        /// actually sent.
        /// </summary>
        private static float _nextHello;

        /// <summary>
        /// The number, not the name, travels as the first payload byte, so both ends must agree on
        /// every value.
        /// </summary>
        internal enum Msg : byte
        {
            Hello = 1,
            Spawn = 2,
            Phys = 3,
            Gun = 4,
            Door = 5,
            Hatch = 6,
            Radio = 7,
            Seat = 8,
            Trunk = 9,
            CargoAdd = 10,
            CargoRemove = 11,
            Explode = 12,
            Crash = 13,
            Flip = 14,
            FullState = 15,
            Tailgate = 16,
            Order = 17,
            Config = 18,
            CrashHurt = 19,
            PlayerShot = 20,
            Look = 21,
            Monitor = 22,
            Panel = 23,
            Flash = 24,
            FlashAlarm = 25,
            Aggro = 26,
            Hop = 27,
            RadioSignal = 28,
            Intercom = 29,
            MagnetPulled = 30,
            SendCargoHome = 31,
        }

        /// <summary>
        /// The writer is passed by ref so that writes made in the callback advance the same buffer
        /// Send later measures and sends.
        /// </summary>
        internal delegate void Writer(ref FastBufferWriter w);

        /// <summary>
        /// Stays false until Tick has registered the handler on the current manager, so Send
        /// silently drops anything sent before that.
        /// </summary>
        internal static bool Online
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.CustomMessagingManager != null && _messaging == nm.CustomMessagingManager;
            }
        }

        /// <summary>
        /// Also true when networking is not running at all, so local play takes the host side of
        /// every check.
        /// </summary>
        internal static bool IsServer
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm == null || !nm.IsListening || nm.IsServer;
            }
        }

        /// <summary>
        /// Returns 0 when not listening, the same id the host uses.
        /// </summary>
        internal static ulong LocalId
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening)
                {
                    return 0ul;
                }
                return nm.LocalClientId;
            }
        }

        /// <summary>
        /// Example: a client whose channel comes up at time 100 gets _helloUntil 160 and, once
        /// connected, sends Hello at 100, 102, 104 and so on until Config arrives or time passes
        /// 160.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            CustomMessagingManager messaging = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
            if (messaging != null && messaging != _messaging)
            {
                _messaging = messaging;
                messaging.RegisterNamedMessageHandler(Channel, OnMessage);
                Plugin.Log.LogInfo("Truck network channel ready (" + (nm.IsServer ? "host" : "client") + ").");
                _helloUntil = nm.IsServer ? 0f : Time.time + 60f;
                _nextHello = 0f;
            }
            if (messaging != null && nm != null && !nm.IsServer && _helloUntil > 0f && Time.time > _nextHello)
            {
                if (Time.time > _helloUntil)
                {
                    _helloUntil = 0f;
                    return;
                }
                // Before the connection completes no Hello is sent and _nextHello is left alone,
                // so the check repeats every Tick.
                if (nm.IsConnectedClient)
                {
                    _nextHello = Time.time + 2f;
                    Send(Msg.Hello, null, true);
                    Plugin.Log.LogInfo("Truck net: hello to the host.");
                }
            }
            else if (messaging == null && _messaging != null)
            {
                // Clearing the field first means this cleanup branch runs only once per ended
                // session.
                _messaging = null;
                TruckController.OnSessionEnded();
                ConfigSync.Restore();
                HumveeShop.Pending = false;
            }
        }

        /// <summary>
        /// onlyTo of ulong.MaxValue means broadcast; any other value sends to that one client only.
        /// The host never sends to itself, so the caller must apply its own change locally.
        /// </summary>
        internal static void Send(Msg type, Writer write, bool reliable, ulong onlyTo = ulong.MaxValue)
        {
            if (!Online)
            {
                return;
            }
            NetworkManager nm = NetworkManager.Singleton;
            // Starts at 64 bytes and may grow to 65536; a body larger than that throws inside the
            // write and is logged by the catch below.
            FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, 65536);
            try
            {
                writer.WriteValueSafe((byte)type);
                write?.Invoke(ref writer);
                // Reliable bodies over 1000 bytes use the fragmented channel, so 1200 bytes go
                // fragmented and 900 bytes do not; unreliable messages always use
                // UnreliableSequenced whatever their size.
                NetworkDelivery delivery = reliable
                    ? (writer.Length > 1000 ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced)
                    : NetworkDelivery.UnreliableSequenced;
                if (onlyTo != ulong.MaxValue)
                {
                    nm.CustomMessagingManager.SendNamedMessage(Channel, onlyTo, writer, delivery);
                    return;
                }
                if (nm.IsServer)
                {
                    foreach (ulong client in nm.ConnectedClientsIds)
                    {
                        if (client != nm.LocalClientId)
                        {
                            nm.CustomMessagingManager.SendNamedMessage(Channel, client, writer, delivery);
                        }
                    }
                }
                else
                {
                    // A client always sends to id 0, the host.
                    nm.CustomMessagingManager.SendNamedMessage(Channel, 0ul, writer, delivery);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("Truck net send {0}: {1}", type, e.Message));
            }
            finally
            {
                // Temp allocations must be freed promptly; finally disposes the writer on the
                // success, early return and exception paths alike.
                writer.Dispose();
            }
        }

        /// <summary>
        /// Forwards the exact received bytes, type byte included, to every client other than the
        /// host and the original sender, so the sender gets no echo.
        /// </summary>
        private static void Relay(byte[] raw, ulong from, bool reliable)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Only the host relays; on a client this returns at once.
            if (nm == null || !nm.IsServer)
            {
                return;
            }
            // Sized from the raw payload, with a small margin up to raw.Length + 64, so the copy
            // always fits.
            FastBufferWriter writer = new FastBufferWriter(raw.Length + 8, Allocator.Temp, raw.Length + 64);
            try
            {
                writer.WriteBytesSafe(raw);
                NetworkDelivery delivery = reliable
                    ? (raw.Length > 1000 ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced)
                    : NetworkDelivery.UnreliableSequenced;
                foreach (ulong client in nm.ConnectedClientsIds)
                {
                    if (client != nm.LocalClientId && client != from)
                    {
                        nm.CustomMessagingManager.SendNamedMessage(Channel, client, writer, delivery);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Truck net relay: " + e.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Entry point for every message on the channel, both on host and clients.
        /// </summary>
        private static void OnMessage(ulong sender, FastBufferReader r)
        {
            try
            {
                // The whole payload is copied before reading, so Relay can forward it unchanged
                // even though the reader advances below.
                byte[] raw = r.ToArray();
                r.ReadValueSafe(out byte id);
                Msg type = (Msg)id;
                // Hello is answered only by the host, which sends config and then the full truck
                // state to that one client; it is neither relayed nor passed to Handle.
                if (type == Msg.Hello)
                {
                    if (IsServer)
                    {
                        ConfigSync.SendTo(sender);
                        TruckController.SendWholeStateTo(sender);
                    }
                    return;
                }
                // Relay delivery mirrors the send side: Phys, Gun and Look go unreliable, every
                // other type reliably.
                bool reliable = type != Msg.Phys && type != Msg.Gun && type != Msg.Look;
                // The host does not forward FullState, Config or Order, so clients get these only
                // when the host itself sends them.
                if (IsServer && type != Msg.FullState && type != Msg.Config && type != Msg.Order)
                {
                    // Relaying happens before Handle, so forwarding is not lost if applying the
                    // message throws.
                    Relay(raw, sender, reliable);
                }
                Handle(type, ref r);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("Truck net receive: {0}", e));
            }
        }

        /// <summary>
        /// The first switch covers types that need no existing truck, Spawn among them since it
        /// creates or moves it; all later types are dropped while no truck exists. Each case must
        /// read fields in the same order and types its Send helper wrote them.
        /// </summary>
        private static void Handle(Msg type, ref FastBufferReader r)
        {
            TruckController truck = TruckController.Current;
            switch (type)
            {
                case Msg.Spawn:
                    r.ReadValueSafe(out Vector3 spawnPos);
                    r.ReadValueSafe(out Quaternion spawnRot);
                    TruckController.SpawnOrMove(spawnPos, spawnRot, false);
                    return;
                case Msg.FullState:
                    if (truck != null)
                    {
                        truck.ReadFullState(ref r);
                    }
                    return;
                case Msg.Config:
                    // A Config reply ends the client's Hello retries.
                    _helloUntil = 0f;
                    ConfigSync.Read(ref r);
                    return;
                case Msg.Order:
                    HumveeShop.OnOrdered();
                    return;
                case Msg.PlayerShot:
                    r.ReadValueSafe(out ulong shotId);
                    r.ReadValueSafe(out int shotDmg);
                    r.ReadValueSafe(out Vector3 shotDir);
                    // Handled even with no truck present; PlayerById yields null for an unknown
                    // id.
                    TruckController.PlayerShot(PlayerById(shotId), shotDmg, shotDir);
                    return;
            }

            // Messages for a truck that does not exist locally are discarded, not queued.
            if (truck == null)
            {
                return;
            }

            switch (type)
            {
                case Msg.Phys:
                    truck.ReadPhys(ref r);
                    return;
                case Msg.Gun:
                    r.ReadValueSafe(out float gunYaw);
                    r.ReadValueSafe(out float gunPitch);
                    r.ReadValueSafe(out float gunAimYaw);
                    r.ReadValueSafe(out bool gunFiring);
                    truck.ApplyNetGun(gunYaw, gunPitch, gunAimYaw, gunFiring);
                    return;
                case Msg.Door:
                    // The index arrives as one byte, matching the cast in SendDoor.
                    r.ReadValueSafe(out byte doorIndex);
                    r.ReadValueSafe(out bool doorOpen);
                    truck.NetDoor(doorIndex, doorOpen);
                    return;
                case Msg.Hatch:
                    r.ReadValueSafe(out bool hatchOpen);
                    r.ReadValueSafe(out ulong hatchWho);
                    // hatchWho is ulong.MaxValue when the sender had no local player, which
                    // PlayerById turns into null unless a player has that id.
                    truck.SetHatch(hatchOpen, false, PlayerById(hatchWho));
                    return;
                case Msg.Trunk:
                    r.ReadValueSafe(out bool trunkOpen);
                    truck.SetTrunk(trunkOpen, false);
                    return;
                case Msg.Tailgate:
                    r.ReadValueSafe(out bool tailgateOpen);
                    truck.SetTailgate(tailgateOpen, false);
                    return;
                case Msg.Radio:
                    r.ReadValueSafe(out bool radioOn);
                    r.ReadValueSafe(out int radioClip);
                    r.ReadValueSafe(out float radioTime);
                    truck.SetRadio(radioOn, radioClip, radioTime, false);
                    return;
                case Msg.Seat:
                    r.ReadValueSafe(out int seat);
                    r.ReadValueSafe(out ulong seatWho);
                    truck.NetSeat(seat, PlayerById(seatWho));
                    return;
                case Msg.CargoAdd:
                    r.ReadValueSafe(out ulong cargoId);
                    r.ReadValueSafe(out Vector3 cargoPos);
                    r.ReadValueSafe(out Quaternion cargoRot);
                    truck.NetCargoAdd(cargoId, cargoPos, cargoRot);
                    return;
                case Msg.CargoRemove:
                    r.ReadValueSafe(out ulong removedId);
                    truck.NetCargoRemove(removedId);
                    return;
                case Msg.Explode:
                    truck.Explode(false);
                    return;
                case Msg.Crash:
                    // Both values were cast to byte in SendCrash, so numbers above 255 arrive
                    // wrapped.
                    r.ReadValueSafe(out byte crashSet);
                    r.ReadValueSafe(out byte crashClip);
                    r.ReadValueSafe(out float crashVol);
                    truck.PlayCrash(crashSet, crashClip, crashVol, false);
                    return;
                case Msg.Monitor:
                    r.ReadValueSafe(out int monitorTarget);
                    truck.SetMonitorTarget(monitorTarget, false);
                    return;
                case Msg.Panel:
                    r.ReadValueSafe(out int panelTarget);
                    r.ReadValueSafe(out int panelFlags);
                    r.ReadValueSafe(out float panelFlashLeft);
                    r.ReadValueSafe(out int panelPressed);
                    truck.NetPanel(panelTarget, panelFlags, panelFlashLeft, panelPressed);
                    return;
                case Msg.Flash:
                    truck.DoFlash();
                    return;
                case Msg.Aggro:
                    r.ReadValueSafe(out ulong aggroEnemy);
                    r.ReadValueSafe(out int aggroPlayer);
                    TruckController.AggroOnOwner(aggroEnemy, aggroPlayer);
                    return;
                case Msg.Hop:
                    truck.PlayHopSound();
                    return;
                case Msg.FlashAlarm:
                    r.ReadValueSafe(out bool alarmOn);
                    truck.SetAlarm(alarmOn, false);
                    return;
                case Msg.Look:
                    r.ReadValueSafe(out ulong lookWho);
                    r.ReadValueSafe(out float lookYaw);
                    r.ReadValueSafe(out float lookPitch);
                    truck.NetLook(PlayerById(lookWho), lookYaw, lookPitch);
                    return;
                case Msg.CrashHurt:
                    r.ReadValueSafe(out float hurt);
                    truck.HurtOccupants(hurt, false);
                    return;
                case Msg.RadioSignal:
                    r.ReadValueSafe(out int signal);
                    truck.NetRadioSignal(signal);
                    return;
                case Msg.Intercom:
                    r.ReadValueSafe(out ulong intercomWho);
                    r.ReadValueSafe(out bool intercomOn);
                    truck.NetIntercom(intercomWho, intercomOn);
                    return;
                case Msg.MagnetPulled:
                    truck.MagnetPulledByPlayer(false);
                    return;
                case Msg.SendCargoHome:
                    // The reader is handed over, so NetSendCargoHome decides how many bytes to
                    // consume.
                    truck.NetSendCargoHome(ref r);
                    return;
                // Types with no case, such as Flip, and byte values outside the enum end here with
                // no effect, though the host has already relayed them.
                default:
                    return;
            }
        }

        /// <summary>
        /// Linear search of the round's player list by playerClientId; returns null before the
        /// round exists or when no player matches.
        /// </summary>
        internal static PlayerControllerB PlayerById(ulong playerClientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return null;
            }
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player != null && player.playerClientId == playerClientId)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// The host can pass onlyTo to place the truck for a single client instead of everyone.
        /// </summary>
        internal static void SendSpawn(Vector3 pos, Quaternion rot, ulong onlyTo = ulong.MaxValue)
        {
            Send(Msg.Spawn, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(pos);
                w.WriteValueSafe(rot);
            }, true, onlyTo);
        }

        internal static void SendDoor(int i, bool open)
        {
            Send(Msg.Door, (ref FastBufferWriter w) =>
            {
                // The index is truncated to one byte, so only 0 to 255 survive the trip.
                w.WriteValueSafe((byte)i);
                w.WriteValueSafe(open);
            }, true);
        }

        internal static void SendHatch(bool open)
        {
            // ulong.MaxValue stands for no local player, since no player matches it on the
            // receiving side.
            ulong who = TruckDebugSpawner.LocalPlayer != null ? TruckDebugSpawner.LocalPlayer.playerClientId : ulong.MaxValue;
            Send(Msg.Hatch, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(open);
                w.WriteValueSafe(who);
            }, true);
        }

        /// <summary>
        /// onlyTo lets one client be sent the current monitor selection alone.
        /// </summary>
        internal static void SendMonitor(int index, ulong onlyTo = ulong.MaxValue)
        {
            Send(Msg.Monitor, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(index);
            }, true, onlyTo);
        }

        internal static void SendPanel(int target, int flags, float flashLeft, int pressed, ulong onlyTo = ulong.MaxValue)
        {
            Send(Msg.Panel, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(target);
                w.WriteValueSafe(flags);
                w.WriteValueSafe(flashLeft);
                w.WriteValueSafe(pressed);
            }, true, onlyTo);
        }

        /// <summary>
        /// Sent unreliably because look angles are resent often; p must not be null, as its id is
        /// read before sending.
        /// </summary>
        internal static void SendLook(PlayerControllerB p, float yaw, float pitch)
        {
            ulong pid = p.playerClientId;
            Send(Msg.Look, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(pid);
                w.WriteValueSafe(yaw);
                w.WriteValueSafe(pitch);
            }, false);
        }

        /// <summary>
        /// Sent reliably, since damage must not be lost, and handled on receipt even when no truck
        /// exists.
        /// </summary>
        internal static void SendPlayerShot(PlayerControllerB victim, int dmg, Vector3 dir)
        {
            ulong pid = victim.playerClientId;
            Send(Msg.PlayerShot, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(pid);
                w.WriteValueSafe(dmg);
                w.WriteValueSafe(dir);
            }, true);
        }

        internal static void SendTailgate(bool open)
        {
            Send(Msg.Tailgate, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(open);
            }, true);
        }

        internal static void SendTrunk(bool open)
        {
            Send(Msg.Trunk, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(open);
            }, true);
        }

        internal static void SendRadio(bool on, int clip, float time)
        {
            Send(Msg.Radio, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(on);
                w.WriteValueSafe(clip);
                w.WriteValueSafe(time);
            }, true);
        }

        /// <summary>
        /// A null player sends nothing at all.
        /// </summary>
        internal static void SendSeat(int seat, PlayerControllerB p)
        {
            if (p == null)
            {
                return;
            }
            ulong id = p.playerClientId;
            Send(Msg.Seat, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(seat);
                w.WriteValueSafe(id);
            }, true);
        }

        /// <summary>
        /// Unreliable sequenced delivery drops late packets, so only newer aim states are applied.
        /// </summary>
        internal static void SendGun(float yaw, float pitch, float aimYaw, bool firing)
        {
            Send(Msg.Gun, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(yaw);
                w.WriteValueSafe(pitch);
                w.WriteValueSafe(aimYaw);
                w.WriteValueSafe(firing);
            }, false);
        }

        internal static void SendCargoAdd(ulong id, Vector3 lp, Quaternion lr)
        {
            Send(Msg.CargoAdd, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(lp);
                w.WriteValueSafe(lr);
            }, true);
        }

        internal static void SendCargoRemove(ulong id)
        {
            Send(Msg.CargoRemove, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
            }, true);
        }

        /// <summary>
        /// Carries only the type byte; receivers call Explode with false as its argument.
        /// </summary>
        internal static void SendExplode()
        {
            Send(Msg.Explode, null, true);
        }

        /// <summary>
        /// Set and clip are cast to byte to match the reads in Handle.
        /// </summary>
        internal static void SendCrash(int set, int clip, float vol)
        {
            Send(Msg.Crash, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe((byte)set);
                w.WriteValueSafe((byte)clip);
                w.WriteValueSafe(vol);
            }, true);
        }
    }
}
