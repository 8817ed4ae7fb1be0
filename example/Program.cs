/*
 * Plays the host's part for the mod outside the game: Everest loads CelesteNet.Client and the mod,
 * with the mod's settings read from the YAML file given; the mod-options menu builds its entries;
 * and each line of standard input is one thing that the menu, the player or a ghost does.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteButtplug;
using Celeste.Mod.CelesteButtplug.Settings.Multiplayer;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Microsoft.Xna.Framework;

CelesteButtplugModule module = new();
// CelesteNet's module is registered first so that it is already in Everest.Modules when Register
// runs the mod's Load on the next line.
Everest.Register(new CelesteNetClientModule());
// args[0], when given, is the path of the settings YAML that Register reads.
Everest.Register(module, args.Length > 0 ? File.ReadAllText(args[0]) : "");
// Read only after Register, which is what fills the module's settings.
var settings = CelesteButtplugModule.Settings;

TextMenu menu = new();
settings.CreateConnectEntry(menu, false);
settings.CreateTryOutEntry(menu, false);
// Items[0] and Items[1] are the entries from the two calls above, in that order; the keys are the
// command words that press them.
Dictionary<string, TextMenu.OnOff> entries = new() { ["connect"] = (TextMenu.OnOff)menu.Items[0], ["tryout"] = (TextMenu.OnOff)menu.Items[1] };
foreach (PropertyInfo property in settings.GetType().GetProperties().Where(property => property.PropertyType.IsSubclassOf(typeof(MultiplayerTriggerSubMenu))))
{
    TextMenuExt.SubMenu subMenu = new(property.Name, false);
    ((MultiplayerTriggerSubMenu)property.GetValue(settings)).CreateMultiplayerEntry(subMenu, false);
    // Single throws unless CreateMultiplayerEntry added exactly one item, and the cast needs it to
    // be an OnOff; the key is the property's name, as typed after multiplayer.
    entries[property.Name] = (TextMenu.OnOff)subMenu.Items.Single();
}

Level level = new() { Bounds = new Rectangle(0, 0, 320, 180) };
Player player = new() { Position = new Vector2(40, 150) };
Ghost ghost = new() { PlayerInfo = new DataPlayerInfo { FullName = "Theo" }, Position = new Vector2(200, 150) };
// Adding sets each entity's Scene, which Die needs to place the dead body.
level.Add(player);
level.Add(ghost);

for (string line; (line = Console.ReadLine()) != null && line != "quit";)
{
    // A blank line gives no words, so FirstOrDefault is null and the default case reports it.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "connect" or "tryout":
            entries[words[0]].ConfirmPressed();
            break;
        // A missing or unknown name fails the guard and falls through to the default case.
        case "multiplayer" when words.Length > 1 && entries.ContainsKey(words[1]):
            entries[words[1]].ConfirmPressed();
            break;
        case "menu":
            foreach ((string name, TextMenu.OnOff entry) in entries)
                Console.WriteLine($"{name}: {entry.Label} [{(entry.Index == 1 ? "on" : "off")}{(entry.Disabled ? ", disabled" : "")}]");
            break;
        case "die":
            player.Die(Vector2.UnitX);
            // A dead player does not die again, so each die swaps in a fresh player at the same
            // spot for the next die to count.
            player = new Player { Position = player.Position };
            level.Add(player);
            break;
        case "dash":
            player.DashBegin();
            break;
        case "jump":
            player.Jump();
            break;
        case "duck":
            player.Ducking = true;
            // Reset at once, so the next duck starts from not ducking and counts as a new one.
            player.Ducking = false;
            break;
        case "pickup":
            // The pickup still fails while the player holds the previous Holdable, until a throw
            // clears it.
            player.Pickup(new Holdable());
            break;
        case "throw":
            player.Throw();
            break;
        case "transition":
            level.TransitionTo(new LevelData(), Vector2.UnitX);
            break;
        case "berry":
            Strawberry berry = new() { Position = player.Position };
            level.Add(berry);
            berry.OnCollect();
            break;
        case "climb":
            // One second of climbing at 60 frames a second.
            for (int frame = 0; frame < 60; frame++)
            {
                player.ClimbUpdate();
                Thread.Sleep(16);
            }
            break;
        case "ghost" when words.Length > 1:
            if (words[1] == "die")
                ghost.Die();
            else
                ghost.Play(words[1]);
            // Update runs the Level.Update hooks while the ghost shows the new animation.
            level.Update();
            // Back to idle, so that the same animation counts again next time.
            ghost.Play("idle");
            level.Update();
            break;
        default:
            Console.WriteLine($"Unknown command: {line}");
            break;
    }
}

Everest.Unregister(module);
