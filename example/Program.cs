// The start: plays MelonLoader's and the game's part for the mods, then takes commands from stdin.
// dotnet run --project example -- <game folder> [save.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSteamworks;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    const float Fps = 60f;
    // The program's own folder (the loader points the app's base directory at the game folder).
    static readonly string Home = AppContext.BaseDirectory;

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> [save.json]");
            return 2;
        }
        Start(args[0], args.Length > 1 ? args[1] : null);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + e); }
        }
        MelonHost.Quit();
        return 0;
    }

    /// <summary>Makes the game folder, loads the mods as MelonLoader does, then scene Menu, scene Main and the save.</summary>
    public static void Start(string folder, string save)
    {
        folder = Path.GetFullPath(folder);
        if (save != null)
        {
            // The game writes the save back, so it plays a copy kept in the game folder.
            string copy = Path.Combine(folder, "Saves", Path.GetFileName(save));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            if (!File.Exists(copy)) File.Copy(save, copy);
            save = copy;
        }
        string mods = Path.Combine(folder, "Mods");
        // What a player installs beside the mod, into a game folder that has no UserLibs yet (a later
        // start leaves the folder as the player left it): S1MAPI in UserLibs, and the furniture and
        // camera models (blank placeholders for the art) in the mod's Furniture folder, copied once the
        // mod has started so that its move of an old data folder still finds no new one.
        bool install = !Directory.Exists(Path.Combine(folder, "UserLibs"));
        Directory.CreateDirectory(mods);
        foreach (var file in Directory.GetFiles(Path.Combine(Home, "mods")))
            File.Copy(file, Path.Combine(mods, Path.GetFileName(file)), true);
        if (install) Copy(Path.Combine(Home, "userlibs"), Path.Combine(folder, "UserLibs"));
        // As MelonLoader does, every mod in Mods/, a player's own among them.
        MelonHost.LoadMods(folder, Directory.GetFiles(mods, "*.dll").OrderBy(f => f).ToArray());
        if (install) Copy(Path.Combine(Home, "Furniture"), Path.Combine(folder, "UserData", "DradeNor", "Furniture"));

        SceneManager.LoadScene("Menu");
        Frames(30);
        SceneManager.LoadScene("Main");
        if (save != null) Il2CppScheduleOne.Persistence.LoadManager.LoadSave(save);
        Frames(60);
    }

    static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(1f / Fps);
    }

    /// <summary>Runs one command of the start (key, hold, look, click, type, wait, screen, scene, handover, join, checkout, choose, use).</summary>
    public static void Run(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string arg = parts.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "key":
                Hold(Key(parts[1]), 1);
                break;
            case "hold":
                Hold(Key(parts[1]), (int)(float.Parse(parts[2]) * Fps));
                break;
            case "look":
                EngineHost.MouseDelta = new Vector2(float.Parse(parts[1]), float.Parse(parts[2]));
                Frames(1);
                break;
            case "wait":
                Frames((int)(float.Parse(arg) * Fps));
                break;
            case "scene":
                SceneManager.LoadScene(arg);
                Frames(1);
                break;
            case "click":
                Click(arg);
                Frames(1);
                break;
            case "type":
                Type(parts[1], parts.Length > 2 ? parts[2] : "");
                Frames(1);
                break;
            case "screen":
                Screen();
                break;
            case "handover":
                Handover(arg);
                Frames(1);
                break;
            case "join":
                Join(arg);
                Frames(1);
                break;
            case "checkout":
                Checkout(arg);
                Frames(1);
                break;
            case "choose":
                Choose(parts[1], parts[2]);
                Frames(1);
                break;
            case "use":
                Use(arg);
                Frames(1);
                break;
            default:
                Console.WriteLine("unknown command: " + parts[0]);
                break;
        }
    }

    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    static void Hold(KeyCode key, int frames)
    {
        EngineHost.SetKey(key, true);
        Frames(Math.Max(1, frames));
        EngineHost.SetKey(key, false);
        Frames(1);
    }

    static IEnumerable<GameObject> Active()
    {
        var stack = new Stack<Transform>(EngineHost.RootObjects().Select(g => g.transform).Reverse());
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            yield return t.gameObject;
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
        }
    }

    static bool Has(string text, string part) => text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    static string Label(GameObject go) =>
        go.GetComponentInChildren<Text>()?.text ?? go.GetComponentInChildren<TMP_Text>()?.text ?? "";

    // A control whose label is exactly TEXT wins over one whose label or name only contains it.
    // "ROW > TEXT" takes, where labels repeat, the control nearest below an ancestor whose name or
    // own text (its title or label: a text on it or on a child of it) contains ROW.
    static void Click(string text)
    {
        int split = text.LastIndexOf(" > ", StringComparison.Ordinal);
        string row = split > 0 ? text.Substring(0, split).Trim() : null;
        if (row != null) text = text.Substring(split + 3).Trim();
        var matches = Active().Where(go => (go.GetComponent<Button>() ?? (Selectable)go.GetComponent<Toggle>()) is Selectable s && s.enabled
                                           && (Has(Label(go), text) || Has(go.name, text))).ToList();
        if (row != null)
        {
            var near = matches.Select(g => (g, d: Below(g.transform, row))).Where(m => m.d > 0).ToList();
            matches = near.Where(m => m.d == near.Min(n => n.d)).Select(m => m.g).ToList();
        }
        var go = matches.FirstOrDefault(g => string.Equals(Label(g).Trim(), text, StringComparison.OrdinalIgnoreCase)) ?? matches.FirstOrDefault();
        if (go == null) { Console.WriteLine("no active button or toggle matches: " + (row != null ? row + " > " : "") + text); return; }
        var selectable = (Selectable)go.GetComponent<Button>() ?? go.GetComponent<Toggle>();
        if (!selectable.interactable) { Console.WriteLine($"'{go.name}' is not interactable"); return; }
        if (selectable is Button button) button.onClick.Invoke();
        else ((Toggle)selectable).isOn = !((Toggle)selectable).isOn;
    }

    // How many levels above t the nearest ancestor whose name or own text contains row is (0: none).
    static int Below(Transform t, string row)
    {
        int depth = 0;
        for (var a = t.parent; a != null; a = a.parent)
        {
            depth++;
            var own = Enumerable.Range(0, a.childCount).Select(i => a.GetChild(i).gameObject).Where(c => c.activeInHierarchy).Append(a.gameObject);
            if (Has(a.name, row) || own.Any(c => Has(c.GetComponent<Text>()?.text, row) || Has(c.GetComponent<TMP_Text>()?.text, row)))
                return depth;
        }
        return 0;
    }

    static void Type(string text, string value)
    {
        foreach (var go in Active())
        {
            var field = go.GetComponent<InputField>();
            if (field == null || !field.enabled) continue;
            string placeholder = (field.placeholder as Text)?.text ?? (field.placeholder as TMP_Text)?.text;
            if (!(Has(placeholder, text) || Has(go.name, text))) continue;
            field.text = value;
            field.onEndEdit.Invoke(value);
            return;
        }
        Console.WriteLine("no active input field matches: " + text);
    }

    // The game's handover screen: the player gives the customer what their contract asks for, from
    // the hotbar, and presses Done.
    static void Handover(string name)
    {
        var customer = GameObject.Find(name)?.GetComponent<Customer>();
        var contract = customer?.CurrentContract;
        if (contract == null) { Console.WriteLine("no contract for: " + name); return; }
        var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        foreach (var entry in contract.ProductList.entries)
        {
            var slot = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.FirstOrDefault(s => s.ItemInstance?.ID == entry.ProductID);
            if (slot == null) continue;
            int quantity = Math.Min(entry.Quantity, slot.Quantity);
            items.Add(slot.ItemInstance.GetCopy(quantity));
            slot.ChangeQuantity(-quantity);
        }
        customer.ProcessHandover(HandoverScreen.EHandoverOutcome.Finalize, contract, items, true);
    }

    // Another player accepts the invite: Steam adds them to the lobby and calls the game back.
    static ulong _nextPlayer = SteamUser.LocalUser.m_SteamID + 1;

    static void Join(string name)
    {
        var lobby = UnityEngine.Object.FindObjectOfType<Lobby>();
        if (lobby == null || !lobby.IsInLobby) { Console.WriteLine("no lobby to join"); return; }
        var player = new CSteamID(_nextPlayer++);
        SteamFriends.Names[player] = name;
        if (!SteamMatchmaking.JoinLobby(lobby.LobbySteamID, player)) Console.WriteLine("the lobby is full");
    }

    // "ITEM COUNT": the player fills the cart of the shop that lists ITEM with COUNT of it and
    // presses checkout, which works only while the cart can be checked out.
    static void Checkout(string arg)
    {
        string item = arg.Substring(0, arg.LastIndexOf(' '));
        int count = int.Parse(arg.Substring(arg.LastIndexOf(' ') + 1));
        var cart = UnityEngine.Object.FindObjectsOfType<Cart>().FirstOrDefault(c => c.Shop.Listings.Any(l => Has(l.name, item)));
        if (cart == null) { Console.WriteLine("no shop sells: " + item); return; }
        cart.cartDictionary.Clear();
        cart.cartDictionary[cart.Shop.Listings.First(l => Has(l.name, item))] = count;
        if (cart.CanCheckout(out string reason)) cart.Buy();
        else Console.WriteLine("checkout refused: " + reason);
    }

    // The player picks choice LABEL in the dialogue with NPC; an invalid choice shows its reason.
    static void Choose(string npc, string label)
    {
        var dialogue = GameObject.Find(npc)?.GetComponentInChildren<DialogueController>();
        if (dialogue == null) { Console.WriteLine("no dialogue with: " + npc); return; }
        if (dialogue.CheckChoice(label, out string reason)) dialogue.ChoiceCallback(label);
        else Console.WriteLine("choice refused: " + reason);
    }

    // The player looks at the object (its message shows) and presses interact, which works only
    // while it is in its default state.
    static void Use(string name)
    {
        var target = GameObject.Find(name)?.GetComponentInChildren<InteractableObject>();
        if (target == null) { Console.WriteLine("nothing to use: " + name); return; }
        target.onHovered.Invoke();
        if (target._interactionState == InteractableObject.EInteractableState.Disabled) { Console.WriteLine(name + " cannot be used now"); return; }
        Console.WriteLine($"{name}: {target.message}");
        if (target._interactionState == InteractableObject.EInteractableState.Default) target.onInteractStart.Invoke();
    }

    static void Screen()
    {
        foreach (var root in EngineHost.RootObjects()) Dump(root.transform, 0);
        Console.WriteLine("-- IMGUI --");
        foreach (var text in EngineHost.GuiTexts) Console.WriteLine(text);
    }

    // Controls print as one line and their own texts are not repeated below them.
    static void Dump(Transform t, int depth)
    {
        var go = t.gameObject;
        if (!go.activeInHierarchy) return;
        string pad = new string(' ', depth * 2);
        if (go.GetComponent<Button>() is Button b && b.enabled) { Console.WriteLine($"{pad}[{Label(go)}]"); return; }
        if (go.GetComponent<Toggle>() is Toggle tg && tg.enabled) { Console.WriteLine($"{pad}{(tg.isOn ? "[x]" : "[ ]")} {Label(go)}"); return; }
        if (go.GetComponent<InputField>() is InputField f && f.enabled) { Console.WriteLine($"{pad}<{f.text}>"); return; }
        foreach (var text in go.GetComponents<Text>().Where(x => x.enabled)) Console.WriteLine(pad + text.text);
        foreach (var text in go.GetComponents<TMP_Text>().Where(x => x.enabled)) Console.WriteLine(pad + text.text);
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
    }
}
