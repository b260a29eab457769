using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>The HMMWV as a ship order: typed on the terminal like the Company Cruiser,
    /// it is paid for and then brought by the dropship, or dropped near the ship when the
    /// dropship doesn't bring it. Its store line is added to the vehicle list, and a HMMWV
    /// on the ship's magnet is kept in the save.</summary>
    static class HumveeShop
    {
        static TerminalNode _confirm, _bought, _cancelled, _fail;
        internal static bool Pending;
        static TerminalNode _noCruiser;

        /// <summary>
        /// A negative configured price counts as 0.
        /// </summary>
        internal static int Price => Mathf.Max(0, Plugin.HumveePrice.Value);

        /// <summary>
        /// Before the config entry exists, the HMMWV counts as enabled.
        /// </summary>
        internal static bool Enabled => Plugin.EnableHumvee == null || Plugin.EnableHumvee.Value;

        static TerminalKeyword Keyword(Terminal t, string word)
        {
            if (t.terminalNodes == null || t.terminalNodes.allKeywords == null)
                return null;
            foreach (TerminalKeyword k in t.terminalNodes.allKeywords)
                if (k != null && k.word == word)
                    return k;
            return null;
        }

        static TerminalNode Node(string text, bool clear = true)
        {
            TerminalNode n = ScriptableObject.CreateInstance<TerminalNode>();
            n.displayText = text;
            n.clearPreviousText = clear;
            n.maxCharactersToType = 35;
            return n;
        }

        static TerminalNode ConfirmNode(Terminal t)
        {
            // The nodes are built once, using the keywords of the first terminal seen. Only the
            // confirm text is rewritten on each call, so a changed price config shows the next
            // time.
            if (_confirm == null)
            {
                _bought = Node("", true);
                _cancelled = Node(Lang.T("Cancelled order.\n\n", "주문을 취소했습니다.\n\n"));
                _fail = Node("", true);
                _confirm = Node("", true);
                _confirm.isConfirmationNode = true;
                _confirm.overrideOptions = true;
                TerminalKeyword confirm = Keyword(t, "confirm"), deny = Keyword(t, "deny");
                _confirm.terminalOptions = new CompatibleNoun[]
                {
                    new CompatibleNoun(confirm, _bought),
                    new CompatibleNoun(deny, _cancelled),
                };
                if (confirm == null || deny == null)
                    Plugin.Log.LogWarning("Terminal confirm/deny keywords not found.");
            }
            _confirm.displayText = Lang.T(
                $"You have requested to order an M1114 HMMWV (armored, roof machine gun).\nTotal cost of item: ${Price}.\n\nPlease CONFIRM or DENY.\n\n",
                $"M1114 험비(장갑, 지붕 기관총)를 주문하려고 합니다.\n총 가격: ${Price}.\n\nCONFIRM(확인) 또는 DENY(취소)를 입력하세요.\n\n");
            return _confirm;
        }

        /// <summary>What was typed on the terminal: the last line of the text added to the
        /// screen, if any.</summary>
        static string Typed(Terminal t)
        {
            try
            {
                string s = t.screenText.text;
                // textAdded counts the characters added since the last node, so the tail of the
                // screen text is the input. For example, "...\n\nhumvee" with textAdded 6 gives
                // "humvee". Any failure, such as a missing screenText, yields "", which matches no
                // order word.
                s = s.Substring(Math.Max(0, s.Length - t.textAdded));
                int nl = s.LastIndexOf('\n');
                if (nl >= 0) s = s.Substring(nl + 1);
                return s.Trim().ToLowerInvariant();
            }
            catch { return ""; }
        }

        static void ParsePostfix(Terminal __instance, ref TerminalNode __result)
        {
            if (!Enabled) return;
            string typed = Typed(__instance);
            // This runs as a postfix, so these words replace whatever node the game parsed for the
            // sentence.
            if (typed == "humvee" || typed == "hmmwv" || typed == "험비" || typed == "humv" || typed == "buy humvee")
                __result = ConfirmNode(__instance);
        }

        static void LoadNodePrefix(Terminal __instance, TerminalNode __0)
        {
            TerminalNode node = __0;
            // This prefix runs before the terminal shows the node, so the text TryBuy writes into
            // _bought is what appears on screen. Any other node is left to the game.
            if (node == null || node != _bought) return;

            // Setting the clip to -1 keeps the game from playing a receipt sound of its own for
            // this node, so the only sound is the paid-or-refused clip chosen below.
            _bought.playSyncedClip = -1; // the confirm page's receipt sound stays off
            bool paid = TryBuy(__instance);
            PlayTerminalSound(__instance, paid ? 0 : 1); // the same clips the game's own buy/deny pick
        }

        /// <summary>Plays a synced terminal clip through the terminal's RPC, falling back to
        /// a local one-shot (with a log line) when the RPC can't be called.</summary>
        static void PlayTerminalSound(Terminal t, int clip)
        {
            try
            {
                AccessTools.Method(typeof(Terminal), "PlayTerminalAudioServerRpc")
                    .Invoke(t, new object[] { clip });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Terminal sound: " + e.Message);
                try
                {
                    if (t.terminalAudio != null && t.syncedAudios != null && clip < t.syncedAudios.Length)
                        t.terminalAudio.PlayOneShot(t.syncedAudios[clip]);
                }
                catch { }
            }
        }

        /// <summary>Buys the HMMWV for the crew, returning whether it was paid. Only one
        /// vehicle at a time: a new buy is refused while there is a Cruiser or a HMMWV
        /// (owned or on its way).</summary>
        static bool TryBuy(Terminal __instance)
        {
            // Checks run in this order: a HMMWV owned or pending, then the Cruiser, then credits.
            // Credits are touched only after all of them pass.
            if (TruckController.Current != null || Pending)
            {
                _bought.displayText = Lang.T(
                    "You already have a HMMWV (or one is on its way).\n\n",
                    "이미 험비가 있습니다 (또는 배송 중입니다).\n\n");
                return false;
            }
            if (CruiserOwned(__instance))
            {
                _bought.displayText = Lang.T(
                    "You already have a Company Cruiser. Only one vehicle at a time: the Cruiser or the HMMWV.\n\n",
                    "이미 컴퍼니 크루저가 있습니다. 차량은 크루저와 험비 중 하나만 가질 수 있습니다.\n\n");
                return false;
            }
            if (__instance.groupCredits < Price)
            {
                _bought.displayText = Lang.T(
                    $"You could not afford this item!\nYour balance is ${__instance.groupCredits}. Total cost of item: ${Price}.\n\n",
                    $"돈이 부족합니다!\n잔액: ${__instance.groupCredits}. 총 가격: ${Price}.\n\n");
                return false;
            }

            // The balance is set locally first, so the receipt shows it at once. If the sync RPC
            // throws, the purchase still goes ahead and only a warning is logged.
            int left = __instance.groupCredits - Price;
            __instance.groupCredits = left;
            try { __instance.SyncGroupCreditsServerRpc(left, __instance.numberOfItemsInDropship); }
            catch (Exception e) { Plugin.Log.LogWarning("Credits sync: " + e.Message); }

            StartOfRound sor = StartOfRound.Instance;
            // This only picks the receipt wording. The order itself is handled the same way,
            // landed or not.
            bool here = sor != null && sor.shipHasLanded;
            _bought.displayText = Lang.T(
                $"Ordered a HMMWV! Your new balance is ${left}.\n\n",
                $"험비를 주문했습니다! 남은 잔액: ${left}.\n\n")
                + (here ? Lang.T("It is being dropped off near the ship.\n\n", "함선 근처로 배송 중입니다.\n\n")
                        : Lang.T("It will be dropped off near the ship when you land.\n\n", "착륙하면 함선 근처로 배송됩니다.\n\n"));
            Plugin.Log.LogInfo($"HMMWV bought for ${Price}.");

            // Only the server arms the delivery. A client passes the order on through TruckNet.
            if (TruckNet.IsServer) OnOrdered();
            else TruckNet.Send(TruckNet.Msg.Order, null, true);
            return true;
        }

        /// <summary>Is the Cruiser part of this run - in the dropship, or delivered and not
        /// destroyed?</summary>
        static bool CruiserOwned(Terminal t)
        {
            if (t != null && t.vehicleInDropship) return true;
            // Any VehicleController that is not destroyed counts, whichever way it arrived.
            foreach (VehicleController v in UnityEngine.Object.FindObjectsOfType<VehicleController>())
                if (v != null && !v.carDestroyed) return true;
            return false;
        }

        /// <summary>Is the HMMWV part of this run - here and not destroyed, on its way, or
        /// waiting to be restored from the save?</summary>
        internal static bool HumveeOwned =>
            (Enabled && TruckController.Current != null && !TruckController.Current.Destroyed) || Pending || _loadPose != null;

        /// The tag written after the game's vehicle list marker, replaced by the HMMWV's
        /// list line once the text is processed.
        const string ListTag = "[gjHumveeLine]";
        static Terminal _term;
        static string _lastScreen;
        static bool _viaDropship;

        /// <summary>While a HMMWV is owned, buying another vehicle at the store shows the
        /// "one vehicle at a time" page instead.</summary>
        static bool AffordablePrefix(Terminal __instance, TerminalNode __0)
        {
            TerminalNode node = __0;
            // A negative buyVehicleIndex means the node is not a vehicle purchase. Returning false
            // below skips the game's purchase, so no credits are taken.
            if (node == null || node.buyVehicleIndex < 0 || !HumveeOwned) return true;

            if (_noCruiser == null)
                _noCruiser = Node(
                    Lang.T("You already have a HMMWV. Only one vehicle at a time: the Cruiser or the HMMWV.\n\n",
                           "이미 험비가 있습니다. 차량은 크루저와 험비 중 하나만 가질 수 있습니다.\n\n"));
            __instance.LoadNewNode(_noCruiser);
            return false;
        }

        /// <summary>Puts the tag right after the game's vehicle list marker, so the
        /// postfix knows where the HMMWV's line goes.</summary>
        static void StoreTextPrefix(ref string __0)
        {
            ref string s = ref __0;
            if (s == null || !s.Contains("[buyableVehiclesList]"))
                return;
            s = s.Replace("[buyableVehiclesList]", "[buyableVehiclesList]" + ListTag);
        }

        /// <summary>Writes the HMMWV's list line over the tag (along with an empty list's
        /// "[No items in stock!]"). Without a tag, the line is inserted after the last line
        /// of the game's buyable vehicles that is a list line (starting with "* ").</summary>
        static void StoreTextPostfix(Terminal __instance, ref string __result)
        {
            if (__result == null) return;
            if (!Enabled)
            {
                __result = __result.Replace(ListTag, "");
                return;
            }
            string line = "\n* HMMWV  //  Price: $" + Price;
            if (__result.Contains(ListTag))
            {
                __result = __result
                    .Replace("[No items in stock!]" + ListTag, line) // an empty list
                    .Replace(ListTag, line);
                return;
            }
            // When the text was already processed with the line in it, nothing is added a second
            // time.
            if (__result.Contains("* HMMWV")) return; // already listed
            if (__instance == null || __instance.buyableVehicles == null || __instance.buyableVehicles.Length == 0) return;

            int insert = -1;
            foreach (BuyableVehicle bv in __instance.buyableVehicles)
            {
                if (bv == null) continue;
                int at = string.IsNullOrEmpty(bv.vehicleDisplayName)
                    ? -1
                    : __result.IndexOf("* " + bv.vehicleDisplayName, StringComparison.Ordinal);
                // Matching by price can hit text outside the list, so the list-line check below
                // decides.
                if (at < 0) at = __result.IndexOf("$" + bv.creditsWorth, StringComparison.Ordinal);
                if (at < 0) continue;

                int lineStart = __result.LastIndexOf('\n', at) + 1;
                // The search from lineStart returns lineStart only when the line itself begins
                // with "* ".
                if (__result.IndexOf("* ", lineStart, StringComparison.Ordinal) != lineStart)
                    continue; // not a list line

                int eol = __result.IndexOf('\n', at);
                if (eol < 0) eol = __result.Length;
                // Taking the largest end puts the HMMWV after the lowest listed vehicle.
                insert = Math.Max(insert, eol); // the end of the line, or the string's
            }
            if (insert >= 0)
                __result = __result.Insert(insert, line);
        }

        /// <summary>The vehicle list as it is on the terminal's screen: when the screen text
        /// changed and has no HMMWV yet, the HMMWV's line is inserted after the last list line
        /// (a line starting with "*" and holding a price) that names the Cruiser or one of the
        /// buyable vehicles. A screen without such a line is left untouched.</summary>
        static void ListOnScreen()
        {
            if (!Enabled) return;

            if (_term == null)
            {
                _term = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (_term == null) return;
            }
            if (!_term.terminalInUse || _term.screenText == null) return;

            string text = _term.screenText.text;
            // The same string instance means the screen hasn't changed since the last pass. This
            // keeps the per-frame check cheap, and it also skips the text this method wrote
            // itself.
            if (text == null || ReferenceEquals(text, _lastScreen)) return;

            if (!text.Contains("HMMWV")) // the game's writing doesn't have it: add the list line
            {
                // This is recorded before searching, so a screen with no list line isn't rescanned
                // every frame.
                _lastScreen = text;
                int at = -1;
                // only a candidate that really is a list line counts (price and the "*"):
                // the names also appear inside other sentences
                List<string> wanted = new List<string> { "Cruiser", "크루저" };
                if (_term.buyableVehicles != null)
                    foreach (BuyableVehicle bv in _term.buyableVehicles)
                        if (bv != null && !string.IsNullOrEmpty(bv.vehicleDisplayName))
                            wanted.Add(bv.vehicleDisplayName);
                foreach (string name in wanted)
                {
                    int i = text.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                    while (i >= 0)
                    {
                        // The search for the line start begins before the name. Math.Max keeps the
                        // start index at 0 when the name opens the text.
                        int ls = text.LastIndexOf('\n', Math.Max(0, i - 1)) + 1;
                        int le = text.IndexOf('\n', i);
                        if (le < 0) le = text.Length;
                        string ln = text.Substring(ls, le - ls);
                        if (ln.TrimStart().StartsWith("*") && ln.Contains("$")) // the list line format
                            at = Math.Max(at, le);
                        // Every occurrence is checked, because the first match may sit in a
                        // sentence and only a later one in the list.
                        i = text.IndexOf(name, i + name.Length, StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (at < 0) return;
                string add = "\n* HMMWV  //  Price: $" + Price;
                string listed = text.Insert(at, add);
                // The write is bracketed by the terminal's modifyingText flag, and currentText is
                // set to match, so the terminal's own record of the screen agrees with the new
                // text.
                Traverse.Create(_term).Field("modifyingText").SetValue(true);
                _term.screenText.text = listed;
                Traverse.Create(_term).Field("modifyingText").SetValue(false);
                Traverse.Create(_term).Field("currentText").SetValue(listed);
                _lastScreen = listed;
            }
        }

        internal static void OnOrdered()
        {
            // A HMMWV already present stops a second order here as well as at the terminal.
            if (!Enabled || !TruckNet.IsServer || TruckController.Current != null) return;
            Pending = true;
            Plugin.Log.LogInfo("HMMWV order received: the dropship brings it, like the Company Cruiser.");
            ArmDropship();
        }

        /// <summary>Tells the terminal there is a vehicle in the dropship, so the game's own
        /// vehicle delivery runs for the HMMWV's order.</summary>
        static void ArmDropship()
        {
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();   // the ship's terminal
            if (t == null) return;
            // An order index the terminal already holds is kept.
            if (t.orderedVehicleFromTerminal == -1)  // -1 is "nothing ordered": take the first vehicle slot
                t.orderedVehicleFromTerminal = 0;
            _viaDropship = true;  // the delivery below is the HMMWV's
            t.vehicleInDropship = true;
        }

        /// <summary>The dropship's vehicle delivery, taken over for the HMMWV: the terminal's
        /// order is cleared, the dropship's delivery state is set and its animation played,
        /// and the HMMWV is spawned at the delivery point and hung under the dropship.</summary>
        static bool DeliverPrefix(ItemDropship __instance)
        {
            // Only a delivery armed by ArmDropship is taken over; any other goes to the game.
            // Pending is cleared here, so Tick's fallback drop doesn't bring a second HMMWV.
            if (!_viaDropship) return true;
            _viaDropship = false;
            Pending = false;
            ItemDropship ship = __instance;

            Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (term != null)
            {
                term.orderedVehicleFromTerminal = -1;
                term.vehicleInDropship = false;
            }

            Traverse t = Traverse.Create(ship);
            t.Field("shipTimer").SetValue(0f);
            t.Field("untetheredVehicle").SetValue(false);
            t.Field("deliveringVehicle").SetValue(true);
            t.Field("deliveringOrder").SetValue(true);

            // A failed animation is only logged. The HMMWV is still spawned below.
            try { AccessTools.Method(typeof(ItemDropship), "DeliverVehicleClientRpc").Invoke(ship, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Dropship animation: " + e.Message); }

            Transform pt = ship.deliverVehiclePoint;
            TruckController.SpawnOrMove(pt.position, pt.rotation, send: true);
            TruckController.Current?.HangUnder(ship);
            Plugin.Log.LogInfo("HMMWV is coming down under the dropship.");
            // Returning false skips the game's own vehicle delivery for this order.
            return false;
        }

        /// <summary>Per frame: keeps the store line on screen, retries restoring a saved
        /// HMMWV, and on the server waits for a pending order's delivery after landing. When
        /// the dropship hasn't brought it within 120 seconds (or there is no dropship), the
        /// HMMWV is dropped near the ship instead.</summary>
        internal static void Tick()
        {
            // Turning the HMMWV off drops both a pending order and a pose waiting to be restored.
            if (!Enabled)
            {
                Pending = false;
                _loadPose = null;
            }
            try { ListOnScreen(); } catch { } // cosmetic

            if (_loadPose != null && TruckNet.IsServer && Time.time > _nextLoadTry)
            {
                // Retries are 0.5 s apart. Only tries that throw count toward TryRestore's limit
                // of 20.
                _nextLoadTry = Time.time + 0.5f;
                TryRestore();
            }

            if (!Pending || !TruckNet.IsServer) return;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.shipHasLanded || sor.inShipPhase) // not landed
            {
                // The timer restarts on each landing, so the 120 s and 4 s limits are measured
                // from the current landing.
                _landedAt = -1f;
                return;
            }
            if (_landedAt < 0f) _landedAt = Time.time;

            ItemDropship ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            bool hasDropship = ship != null && ship.deliverVehiclePoint != null;
            if (hasDropship)
            {
                // This is re-armed every frame while waiting, so the terminal keeps reporting a
                // vehicle in the dropship.
                ArmDropship();
                if (Time.time - _landedAt < 120f) return; // the dropship delivers it through DeliverPrefix
                Plugin.Log.LogWarning("The dropship didn't bring the HMMWV: dropping it in.");
            }
            // Even without a dropship, the drop waits at least 4 s after landing. With a dropship
            // it comes only after 120 s.
            if (Time.time - _landedAt < 4f || TruckController.Current != null) return;

            Pending = false;
            // The terminal's order is cleared only when it holds slot 0, the value ArmDropship may
            // have set.
            if (_viaDropship)
            {
                _viaDropship = false;
                Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (t != null && t.orderedVehicleFromTerminal == 0)
                {
                    t.orderedVehicleFromTerminal = -1;
                    t.vehicleInDropship = false;
                }
            }

            Transform elevator = sor.elevatorTransform;
            // The drop spot is 14 units ahead of the elevator, turned 90° from its heading. The
            // ray starts 50 above and reaches 200 down, so ground from 50 above to 150 below the
            // spot is found. With no hit, the spot keeps the elevator's height.
            Vector3 pos = elevator.position + elevator.forward * 14f;
            Quaternion rot = Quaternion.Euler(0f, elevator.eulerAngles.y + 90f, 0f);
            // the ground under the drop spot
            if (Physics.Raycast(pos + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 200f,
                    sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                pos = hit.point;

            // The HMMWV starts 30 units above the ground for the drop.
            TruckController.SpawnOrMove(pos + Vector3.up * 30f, rot, send: true);
            TruckController.Current?.StartDrop();
            Plugin.Log.LogInfo($"HMMWV dropped at {pos}.");
        }

        /// <summary>When the ship leaves, a HMMWV aboard goes with it.</summary>
        static void ElevatorPrefix()
        {
            try { TruckController.Current?.BoardShipIfAboard(); }
            catch (Exception e) { Plugin.Log.LogWarning("Ship leave: " + e.Message); }
        }

        // ---- save: a HMMWV bought (on its way or on the magnet) survives save & quit ---------
        // Saved by the host under its own key in the game's save slot: whether an order is
        // pending, and the HMMWV's pose on the magnet with its engine state.

        static string SavePath
        {
            get
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                string slot = gnm != null && !string.IsNullOrEmpty(gnm.currentSaveFileName)
                    ? gnm.currentSaveFileName : "LCSaveFile1";
                // This file is only ever deleted: it is the older save location.
                return System.IO.Path.Combine(Application.persistentDataPath, "GJ_MilitaryTruck_" + slot + ".txt");
            }
        }

        /// <summary>
        /// "R" with the invariant culture round-trips the float exactly and always writes "." as
        /// the decimal point. A "1,5" would break the comma split when loading.
        /// </summary>
        static string FormatFloat(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // The game's save library (ES3) is found by reflection among the loaded assemblies.

        const string SaveKey = "GJ_HMMWV";
        static Type _es3;

        static Type Es3
        {
            get
            {
                if (_es3 != null) return _es3;
                // The first assembly holding ES3 is cached. When none does, the result is null and
                // the next call scans again.
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType("ES3", false);
                    if (t != null) { _es3 = t; break; }
                }
                return _es3;
            }
        }

        /// <summary>The game's current save file name ("LCSaveFile1" when there is none).</summary>
        static string Slot
        {
            get
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                return gnm != null && !string.IsNullOrEmpty(gnm.currentSaveFileName) ? gnm.currentSaveFileName : "LCSaveFile1";
            }
        }

        static System.Reflection.MethodInfo Generic(string name, int args)
        {
            foreach (System.Reflection.MethodInfo m in Es3.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name != name || !m.IsGenericMethodDefinition) continue;
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                // This picks the generic overload whose first and last parameters are strings and
                // makes it for string values, e.g. Save<string>(key, value, slot).
                if (ps.Length == args && ps[0].ParameterType == typeof(string) && ps[args - 1].ParameterType == typeof(string))
                    return m.MakeGenericMethod(typeof(string));
            }
            return null;
        }

        static bool KeyExists()
        {
            System.Reflection.MethodInfo m = Es3?.GetMethod("KeyExists", new[] { typeof(string), typeof(string) });
            // Without ES3 the key reads as absent.
            return m != null && (bool)m.Invoke(null, new object[] { SaveKey, Slot });
        }

        /// <summary>Saves the key in the game's save slot.</summary>
        static void WriteSave(string data)
        {
            Generic("Save", 3)?.Invoke(null, new object[] { SaveKey, data, Slot });
        }

        static string ReadSave()
        {
            if (!KeyExists()) return null;
            foreach (System.Reflection.MethodInfo m in Es3.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name != "Load" || !m.IsGenericMethodDefinition) continue;
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string))
                    return m.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { SaveKey, Slot }) as string;
            }
            return null;
        }

        static void DeleteSave()
        {
            // Each deletion has its own try, so a failure in one doesn't stop the other.
            try { if (KeyExists()) Es3.GetMethod("DeleteKey", new[] { typeof(string), typeof(string) })?.Invoke(null, new object[] { SaveKey, Slot }); } catch { }
            try { if (System.IO.File.Exists(SavePath)) System.IO.File.Delete(SavePath); } catch { }
        }

        internal static bool SessionGone;

        /// <summary>Called by Plugin when the session ends: saves once more, then no later
        /// save is written until a save is loaded again.</summary>
        internal static void SaveBeforeSessionEnd()
        {
            SavePostfix();
            // The flag is set after the final save, so that save still goes through.
            SessionGone = true;
        }

        static bool ShipInOrbit
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                return sor != null && sor.inShipPhase;
            }
        }

        static void SavePostfix()
        {
            if (SessionGone) return;
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                if (gnm == null || !gnm.isHostingGame) return;
                // Outside orbit, nothing is written, so the last orbit save stays as it is.
                if (!ShipInOrbit)
                {
                    Plugin.Log.LogInfo("HMMWV save skipped: the ship isn't in orbit (the day replays from the last save, truck included).");
                    return;
                }

                TruckController t = TruckController.Current;
                // Only a HMMWV on the magnet is saved. One left anywhere else is not.
                bool haveTruck = t != null && t.MagnetAttached && !t.Destroyed;
                // With nothing to keep, the key is removed, so an old pose isn't restored later.
                if (!haveTruck && !Pending)
                {
                    DeleteSave();
                    return;
                }

                List<string> lines = new List<string>();
                // The format is one key=value per line, e.g.
                // "pending=0\nmagnet=1.5,0,-2,0,0,0,1\nengine=1", with the pose in the magnet's
                // local space.
                lines.Add($"pending={(Pending ? 1 : 0)}");
                if (haveTruck)
                {
                    t.GetMagnetPose(out Vector3 pos, out Quaternion rot);
                    lines.Add("magnet=" + FormatFloat(pos.x) + "," + FormatFloat(pos.y) + "," + FormatFloat(pos.z) + ","
                        + FormatFloat(rot.x) + "," + FormatFloat(rot.y) + "," + FormatFloat(rot.z) + "," + FormatFloat(rot.w));
                    lines.Add($"engine={(t.EngineOn ? 1 : 0)}");
                }
                WriteSave(string.Join("\n", lines));
                try { if (System.IO.File.Exists(SavePath)) System.IO.File.Delete(SavePath); } catch { } // the older file location
                Plugin.Log.LogInfo("Saved the HMMWV (" + (haveTruck ? "on the magnet" : "on order") + ").");
            }
            catch (Exception e) { Plugin.Log.LogWarning("HMMWV save: " + e.Message); }
        }

        static void ResetPostfix()
        {
            try { DeleteSave(); Pending = false; } catch { }
        }

        static void LoadItemsPrefix()
        {
            try
            {
                SessionGone = false; // a save is being played again
                _loadEngine = false;
                Pending = false;
                _viaDropship = false; // an order armed in the last session's dropship is not this save's
                if (!TruckNet.IsServer) return;

                // A HMMWV from the previous game is removed before the save is read.
                if (TruckController.Current != null) TruckController.RemoveForNewGame();
                string text = ReadSave();
                try { if (System.IO.File.Exists(SavePath)) System.IO.File.Delete(SavePath); } catch { } // the older file location
                if (text == null) return;

                Vector3 localPos = default;
                Quaternion localRot = Quaternion.identity;
                bool haveMagnet = false;
                foreach (string line in text.Split('\n'))
                {
                    // A line without exactly one "=" is ignored.
                    string[] kv = line.Split('=');
                    if (kv.Length != 2) continue;
                    if (kv[0] == "pending") Pending = kv[1].Trim() == "1";
                    if (kv[0] == "engine") _loadEngine = kv[1].Trim() == "1";
                    if (kv[0] == "magnet")
                    {
                        // A number that fails to parse throws to the outer catch, and the lines
                        // after it are not read.
                        float[] v = Array.ConvertAll(kv[1].Split(','), x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
                        // Only a full position plus quaternion, seven numbers, restores a pose.
                        if (v.Length == 7)
                        {
                            localPos = new Vector3(v[0], v[1], v[2]);
                            localRot = new Quaternion(v[3], v[4], v[5], v[6]);
                            haveMagnet = true;
                        }
                    }
                }

                if (haveMagnet)
                {
                    _loadPose = (localPos, localRot);
                    _loadTries = 0;
                    TryRestore(); // now - or retried from Tick
                }

                // "On the way": the order is delivered again at the next landing.
                if (Pending) _viaDropship = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HMMWV load: " + e.Message); }
        }

        /// <summary>Hooks the HMMWV on the ship's magnet from the loaded save, retried until
        /// it is attached or 20 tries have failed.</summary>
        static void TryRestore()
        {
            if (!Enabled)
            {
                _loadPose = null;
                Pending = false;
                return;
            }
            if (_loadPose == null) return;
            // Once the HMMWV is attached, the pose is done with.
            if (TruckController.Current != null && TruckController.Current.MagnetAttached) { _loadPose = null; return; }
            StartOfRound sor = StartOfRound.Instance;
            // Returning here does not use up a try. Tick retries until the magnet exists.
            if (sor == null || sor.magnetPoint == null) return;

            (Vector3 pos, Quaternion rot) = _loadPose.Value;
            try
            {
                // The magnet is turned on first, then the HMMWV is placed at the saved local pose
                // turned into world space, then attached using the same local pose.
                TruckController.MagnetOnQuiet();
                TruckController.SpawnOrMove(sor.magnetPoint.TransformPoint(pos), sor.magnetPoint.rotation * rot, send: false);
                TruckController.Current?.AttachToMagnetNow(pos, rot);
                if (TruckController.Current != null && TruckController.Current.MagnetAttached)
                {
                    _loadPose = null;
                    if (_loadEngine) TruckController.Current.RestoreEngine(true);
                    Plugin.Log.LogInfo("Loaded the HMMWV back onto the ship's magnet (engine " + (_loadEngine ? "running" : "off") + ").");
                }
            }
            catch (Exception e)
            {
                // After the 20th failure the pose is dropped, and HumveeOwned no longer counts it.
                if (++_loadTries >= 20) _loadPose = null;
                Plugin.Log.LogWarning($"HMMWV load (try {_loadTries}): {e.Message}");
            }
        }

        static (Vector3 pos, Quaternion rot)? _loadPose = null;  // the saved pose, awaiting the ship
        static float _nextLoadTry;
        static int _loadTries;
        static bool _loadEngine;    // the saved ignition: restored along with the pose

        internal static void Patch(Harmony h)
        {
            // Each hook is patched on its own, so a missing method turns off only that part.
            void Hook(Type type, string method, string prefix = null, string postfix = null)
            {
                try
                {
                    System.Reflection.MethodInfo m = AccessTools.Method(type, method);
                    if (m == null)
                    {
                        Plugin.Log.LogWarning($"Can't find {type.Name}.{method}: that part of the HMMWV shop / save is off.");
                        return;
                    }
                    h.Patch(m,
                        prefix: prefix == null ? null : new HarmonyMethod(typeof(HumveeShop), prefix),
                        postfix: postfix == null ? null : new HarmonyMethod(typeof(HumveeShop), postfix));
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Patch {type.Name}.{method}: {e.Message}"); }
            }
            Hook(typeof(Terminal), "ParsePlayerSentence", postfix: nameof(ParsePostfix));
            Hook(typeof(Terminal), "LoadNewNode", prefix: nameof(LoadNodePrefix));
            Hook(typeof(Terminal), "LoadNewNodeIfAffordable", prefix: nameof(AffordablePrefix));
            Hook(typeof(Terminal), "TextPostProcess", prefix: nameof(StoreTextPrefix), postfix: nameof(StoreTextPostfix));
            Hook(typeof(GameNetworkManager), "SaveGameValues", postfix: nameof(SavePostfix));
            Hook(typeof(GameNetworkManager), "ResetSavedGameValues", postfix: nameof(ResetPostfix));
            Hook(typeof(StartOfRound), "LoadShipGrabbableItems", prefix: nameof(LoadItemsPrefix));
            Hook(typeof(ItemDropship), "DeliverVehicleOnServer", prefix: nameof(DeliverPrefix));
            Hook(typeof(ElevatorAnimationEvents), "ElevatorFullyRunning", prefix: nameof(ElevatorPrefix));
        }

        /// <summary>
        /// -1 means the ship hasn't landed since the last check.
        /// </summary>
        static float _landedAt = -1f;
    }
}
