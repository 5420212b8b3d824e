// Part of the host stand-in: starts the plug-in as the loader does, loads the world as the game
// does, runs frames and carries out the typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VisualItemSpawner;

namespace Host
{
    /// <summary>
    /// Reads command-line arguments as name and value pairs and throws on an odd count or an
    /// unknown name. Start then sets the config path, adds the plug-in, creates the game singletons
    /// and loads the world. After that it either starts a server and returns, or places a local
    /// player and optionally connects. Wait advances the engine loop in 1/30-second frames, and
    /// Execute dispatches each command by its first word. Screen walks each canvas's hierarchy,
    /// skipping inactive objects and not descending into buttons or fields, and it numbers only
    /// those controls. Click and Type find a control by that number or by its label, so the numbers
    /// shift whenever the screen changes, and Dispose destroys all objects and clears the ZDOMan
    /// and Localization instances.
    /// </summary>
    public sealed class HostSettings
    {
        public string World { get; set; } = Path.Combine(AppContext.BaseDirectory, "world.txt");
        public string Config { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
        public int? ServerPort { get; set; }
        public List<string> Admins { get; } = new List<string>();
        public string Connect { get; set; }
        public string Name { get; set; } = Environment.UserName;

        public static HostSettings Parse(string[] args)
        {
            var settings = new HostSettings();
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--world": settings.World = value; break;
                    case "--config": settings.Config = value; break;
                    case "--server": settings.ServerPort = int.Parse(value); break;
                    case "--admin": settings.Admins.Add(value); break;
                    case "--connect": settings.Connect = value; break;
                    case "--name": settings.Name = value; break;
                    default: throw new ArgumentException("unknown setting " + args[i]);
                }
            }

            return settings;
        }
    }

    public sealed class HostSession : IDisposable
    {
        private const float FrameSeconds = 1f / 30f;
        private readonly HostSettings m_settings;

        public HostSession(HostSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>When set, waiting takes real time; otherwise frames run back to back.</summary>
        public bool RealTime { get; set; }

        public Plugin Plugin { get; private set; }

        public Player Player { get; private set; }

        public void Start()
        {
            // The loader creates the plug-in before any world exists.
            Paths.ConfigPath = m_settings.Config;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            var main = new GameObject("_GameMain");
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<GameCamera>();
            ZNet net = main.AddComponent<ZNet>();
            ZDOMan.instance = new ZDOMan();
            Localization.instance = new Localization();
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            WorldFile world = WorldFile.Load(m_settings.World, prefabs.transform, db, scene, Localization.instance);

            if (m_settings.ServerPort.HasValue)
            {
                // A dedicated server has no local player.
                net.StartServer(m_settings.ServerPort.Value, m_settings.Admins);
                Console.WriteLine("listening on port " + net.ListenPort);
                return;
            }

            var player = new GameObject("Player");
            player.transform.position = world.PlayerPosition;
            player.transform.rotation = Quaternion.LookRotation(world.PlayerFacing);
            Player = player.AddComponent<Player>();
            player.AddComponent<PlayerController>();
            if (m_settings.Connect != null)
            {
                string[] address = m_settings.Connect.Split(':');
                net.Connect(address[0], int.Parse(address[1]), m_settings.Name, world.PlayerPosition);
            }
        }

        public void RunFrame(float seconds = FrameSeconds)
        {
            EngineLoop.RunFrame(seconds);
        }

        public void Wait(double seconds)
        {
            for (double waited = 0; waited < seconds; waited += FrameSeconds)
            {
                RunFrame();
                if (RealTime)
                {
                    Thread.Sleep((int)(FrameSeconds * 1000));
                }
            }
        }

        /// <summary>Carries out one command line and returns what it prints.</summary>
        public string Execute(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }

            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "key":
                    return Press(rest);
                case "screen":
                    return string.Join(Environment.NewLine, Screen().Select(element => element.Line));
                case "click":
                    return Click(rest);
                case "type":
                    return words.Length < 3 ? "type needs a field and a text" : Type(words[1], words[2]);
                case "wait":
                    Wait(double.Parse(rest, CultureInfo.InvariantCulture));
                    return "";
                case "inventory":
                    return Player == null ? "no local player" : string.Join(Environment.NewLine, Player.GetInventory().GetAllItems()
                        .Select(item => $"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack} quality {item.m_quality} ({item.m_dropPrefab?.name})"));
                case "world":
                    return World();
                case "status":
                    return Status();
                case "language":
                    Localization.instance.SetLanguage(rest);
                    return "language " + rest;
                default:
                    return "unknown command: " + words[0];
            }
        }

        public void Dispose()
        {
            EngineLoop.DestroyAll();
            ZDOMan.instance = null;
            Localization.instance = null;
        }

        // A key press lasts one frame; a name that is no key is a named button.
        private string Press(string name)
        {
            if (Enum.TryParse(name, true, out KeyCode key))
            {
                ZInput.PressKey(key);
            }
            else
            {
                ZInput.PressButton(name);
            }

            RunFrame();
            return "";
        }

        /// <summary>Every visible part of every open canvas, in order; buttons and fields are numbered.</summary>
        public List<(string Line, string Label, Component Control)> Screen()
        {
            var elements = new List<(string, string, Component)>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                Walk(canvas.transform, elements);
            }

            return elements;
        }

        private static void Walk(Transform node, List<(string Line, string Label, Component Control)> elements)
        {
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }

            Button button = node.GetComponent<Button>();
            TMP_InputField field = node.GetComponent<TMP_InputField>();
            if (button != null)
            {
                string label = string.Join(" ", node.GetComponentsInChildren<TextMeshProUGUI>().Select(text => text.text).Where(text => text.Length > 0));
                string pictures = string.Concat(node.GetComponentsInChildren<Image>().Where(image => image.transform != node && image.sprite != null).Select(image => " <" + image.sprite.name + ">"));
                elements.Add(($"[{elements.Count(element => element.Control != null) + 1}] button \"{label}\"{pictures}", label, button));
                return;
            }

            if (field != null)
            {
                string label = ((TextMeshProUGUI)field.placeholder).text;
                elements.Add(($"[{elements.Count(element => element.Control != null) + 1}] field \"{label}\" = \"{field.text}\"", label, field));
                return;
            }

            TextMeshProUGUI line = node.GetComponent<TextMeshProUGUI>();
            if (line != null && line.text.Length > 0)
            {
                elements.Add(($"text \"{line.text}\"", null, null));
            }

            Image image = node.GetComponent<Image>();
            if (image != null && image.sprite != null)
            {
                elements.Add(($"image <{image.sprite.name}>", null, null));
            }

            for (int i = 0; i < node.childCount; i++)
            {
                Walk(node.GetChild(i), elements);
            }
        }

        // By its number, or by its label; a selected choice's label stands in brackets.
        private Component Find(string target)
        {
            List<(string Line, string Label, Component Control)> controls = Screen().Where(element => element.Control != null).ToList();
            if (int.TryParse(target, out int number))
            {
                return number >= 1 && number <= controls.Count ? controls[number - 1].Control : null;
            }

            return controls.FirstOrDefault(element => string.Equals(element.Label, target, StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.Label, "[" + target + "]", StringComparison.OrdinalIgnoreCase)).Control;
        }

        private string Click(string target)
        {
            if (!(Find(target) is Button button))
            {
                return "nothing to click at " + target;
            }

            if (!button.interactable)
            {
                return target + " cannot be clicked now";
            }

            button.onClick.Invoke();
            return "";
        }

        // Focuses the field, sets its text and ends the edit.
        private string Type(string target, string text)
        {
            if (!(Find(target) is TMP_InputField field))
            {
                return "no field at " + target;
            }

            field.onSelect.Invoke(field.text);
            field.text = text;
            field.onEndEdit.Invoke(field.text);
            field.onDeselect.Invoke(field.text);
            return "";
        }

        private static string World()
        {
            var text = new StringBuilder();
            foreach (Character character in Character.GetAllCharacters().Where(character => !character.IsPlayer()))
            {
                text.AppendLine($"creature {character.name} level {character.GetLevel()} {(character.IsTamed() ? "tamed" : "wild")} at {character.transform.position}");
            }

            foreach (ItemDrop drop in ItemDrop.Instances)
            {
                text.AppendLine($"item {drop.name} x{drop.m_itemData.m_stack} quality {drop.m_itemData.m_quality} at {drop.transform.position}");
            }

            return text.ToString().TrimEnd();
        }

        // What the input methods answer for a pressed button and a turned wheel, and the cursor.
        private string Status()
        {
            ZInput.PressButton("Use");
            ZInput.Scroll(1f);
            var text = $"Character.TakeInput {((Character)Player)?.TakeInput()}, Player.TakeInput {Player?.TakeInput()}, "
                + $"PlayerController.TakeInput {Player?.GetComponent<PlayerController>().TakeInput(true)}, "
                + $"GetButtonDown(Use) {ZInput.GetButtonDown("Use")}, wheel {ZInput.GetMouseScrollWheel()}, "
                + $"cursor {ZCursor.LockState} {(ZCursor.Visible ? "visible" : "hidden")}";
            return text;
        }
    }
}
