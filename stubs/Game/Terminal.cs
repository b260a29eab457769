// Stand-in for the game's terminal: keywords and nodes, a typed sentence parsed into a node, nodes loaded onto the screen text, and vehicle purchases paid from the group credits.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, isConfirmationNode, overrideOptions;
    public int maxCharactersToType = 25, buyVehicleIndex = -1, itemCost, playSyncedClip = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName;
    public int creditsWorth;
    public GameObject vehiclePrefab;
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public int groupCredits, numberOfItemsInDropship, orderedVehicleFromTerminal = -1, textAdded;
    public bool vehicleInDropship, terminalInUse;
    public string currentText = "";
    private bool modifyingText;
    public int lastSyncedClip = -1;

    // The screen text as the player sees it; a typed edit goes through TextChanged.
    public TMP_InputField screenText;
    public AudioSource terminalAudio;
    public AudioClip[] syncedAudios = new AudioClip[0];
    public void TypeText(string s) { screenText.text += s; TextChanged(screenText.text); }

    public void TextChanged(string newText)
    {
        if (modifyingText) return;
        textAdded += newText.Length - currentText.Length;
        if (textAdded < 0) { SetScreen(currentText); textAdded = 0; return; }
        currentText = newText;
    }
    void SetScreen(string s) { modifyingText = true; screenText.text = s; modifyingText = false; }

    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0) return;
        TerminalNode node = ParsePlayerSentence();
        if (node == null) { LoadNewNode(ErrorNode("[There was no action supplied with the word.]\n\n")); return; }
        if (node.buyVehicleIndex >= 0 || node.itemCost > 0) LoadNewNodeIfAffordable(node); else LoadNewNode(node);
    }

    string Typed()
    {
        string s = currentText.Substring(Math.Max(0, currentText.Length - textAdded));
        return s.Trim().ToLowerInvariant();
    }
    static bool Matches(TerminalKeyword k, string w) => k != null && !string.IsNullOrEmpty(k.word) && w.Length >= 3 && k.word.StartsWith(w, StringComparison.OrdinalIgnoreCase) || k != null && k.word == w;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string[] words = Typed().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        if (currentNode != null && currentNode.overrideOptions && currentNode.terminalOptions != null)
        {
            foreach (CompatibleNoun o in currentNode.terminalOptions) if (o != null && Matches(o.noun, words[0])) return o.result;
            return null;
        }
        TerminalKeyword first = Find(words[0]);
        if (first == null) return null;
        if (first.isVerb)
        {
            if (words.Length < 2 || first.compatibleNouns == null) return first.specialKeywordResult;
            foreach (CompatibleNoun n in first.compatibleNouns) if (n != null && Matches(n.noun, words[1])) return n.result;
            return null;
        }
        if (first.specialKeywordResult != null) return first.specialKeywordResult;
        if (first.defaultVerb != null && first.defaultVerb.compatibleNouns != null)
            foreach (CompatibleNoun n in first.defaultVerb.compatibleNouns) if (n != null && n.noun == first) return n.result;
        return null;
    }
    TerminalKeyword Find(string w)
    {
        if (terminalNodes?.allKeywords == null) return null;
        foreach (TerminalKeyword k in terminalNodes.allKeywords) if (k != null && k.word == w) return k;
        foreach (TerminalKeyword k in terminalNodes.allKeywords) if (Matches(k, w)) return k;
        return null;
    }
    static TerminalNode ErrorNode(string text) { var n = ScriptableObject.CreateInstance<TerminalNode>(); n.displayText = text; return n; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        string text = (node.clearPreviousText ? "" : currentText) + "\n\n" + TextPostProcess(node.displayText, node);
        SetScreen(text);
        currentText = text;
        textAdded = 0;
        currentNode = node;
        if (node.playSyncedClip >= 0) PlayTerminalAudioServerRpc(node.playSyncedClip);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node == null) return;
        if (node.buyVehicleIndex >= 0 && !node.isConfirmationNode)
        {
            int cost = node.buyVehicleIndex < buyableVehicles.Length ? buyableVehicles[node.buyVehicleIndex].creditsWorth : node.itemCost;
            if (vehicleInDropship) { LoadNewNode(ErrorNode("You have already ordered a vehicle.\n\n")); return; }
            if (groupCredits < cost) { LoadNewNode(ErrorNode("You could not afford this item!\n\n")); return; }
            groupCredits -= cost;
            orderedVehicleFromTerminal = node.buyVehicleIndex;
            vehicleInDropship = true;
        }
        LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (modifiedDisplayText == null) return "";
        if (modifiedDisplayText.Contains("[buyableVehiclesList]"))
        {
            var sb = new System.Text.StringBuilder();
            foreach (BuyableVehicle v in buyableVehicles) if (v != null) sb.Append("\n* " + v.vehicleDisplayName + "  //  Price: $" + v.creditsWorth);
            modifiedDisplayText = modifiedDisplayText.Replace("[buyableVehiclesList]", buyableVehicles.Length == 0 ? "[No items in stock!]" : sb.ToString());
        }
        return modifiedDisplayText.Replace("[playerCredits]", "$" + groupCredits);
    }

    /// <summary>
    /// The stub sets these fields locally and stops there. A Netcode ServerRpc is sent to the
    /// server and runs there, and nothing here reaches the server or any other peer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayTerminalAudioServerRpc(int clipIndex) { lastSyncedClip = clipIndex; }
}
