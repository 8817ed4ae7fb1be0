/*
 * Finds a compatible CelesteNet client among the loaded Everest modules, then patches its ghost
 * death handler and watches ghost animations on each level update to raise multiplayer events. The
 * constructor runs the compatibility check. Register creates the hooks, and Unregister disposes
 * the IL hooks and detaches the update handler. Register stores the resolved ghost type in a
 * static field that the static update handler reads. A per-ghost record of the last animation
 * makes each change fire an event once, not every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using Monocle;
using On.Celeste;

namespace Celeste.Mod.CelesteButtplug.Managers;

public class MultiplayerHooksManager
{
    private const string ModName = "CelesteNet.Client";
    /// <summary>
    /// Split on commas in CheckCompatibility, so several accepted versions can be listed as one
    /// comma-separated string.
    /// </summary>
    private const string ModVersions = "2.4.2";
    public bool IsCompatible { get; private set; } = false;

    private static Type? _ghostType;
    private List<ILHook> _hooks = new();

    public MultiplayerHooksManager()
    {
        CheckCompatibility();
    }

    /// <summary>
    /// Once a check succeeds, later calls skip the module scan, but a failed check is repeated on
    /// every call. With several matching modules, one listed version is enough.
    /// </summary>
    private bool CheckCompatibility()
    {
        // Already registered compatibility.
        if (IsCompatible) return true;

        // Load mod and check if version is correct
        var modules = Everest.Modules.Where(module => module.Metadata.Name == ModName).ToList();
        if (!modules.Any())
        {
            Logger.Debug("CelesteButtplugModule", "No CelesteNet.Client found");
            return false;
        }

        var compatibleModVersions = ModVersions.Split(',');

        if (!modules.Where(module => compatibleModVersions.Any(s => module.Metadata.VersionString == s)).Any()) // VersionString gives correct version in tostring form
        {
            Logger.Debug("CelesteButtplugModule", $"CelesteNet.Client found, but incompatible... (found: {string.Join(", ", modules.Select(m => m.Metadata.VersionString).ToArray())})");
            return false;
        }

        IsCompatible = true;
        return IsCompatible;
    }

    public void Register()
    {
        if (!CheckCompatibility()) return;
        Logger.Debug("CelesteButtplugModule", "Hooking into methods");

        // Throws if the type cannot be resolved by this assembly-qualified name, before any hook
        // is added.
        _ghostType = Type.GetType("Celeste.Mod.CelesteNet.Client.Entities.Ghost, CelesteNet.Client") ?? throw new NullReferenceException();

        AddHook(_ghostType.GetMethod("HandleDeath", BindingFlags.Instance | BindingFlags.NonPublic), il =>
        {
            var cursor = new ILCursor(il);
            // Moves past the first call to Scene.Add(Entity) in HandleDeath and inserts a call to
            // MultiplayerEvents.Death there, so it runs after that entity is added.
            if(cursor.TryGotoNext(MoveType.After, 
                instruction => instruction.MatchCallOrCallvirt(
                    typeof(Scene).GetMethod("Add", new[] { typeof(Entity) })
                    )
                )
            )
            {
                cursor.EmitCall(typeof(MultiplayerEvents).GetMethod("Death", BindingFlags.Static | BindingFlags.Public));
            }
            else
            {
                // If no such call exists, HandleDeath stays unpatched and only this error is
                // logged.
                Logger.Error("CelesteButtplugModule", "Couldn't apply IL modifications to HandleDeath");
            }
        });
        
        On.Celeste.Level.Update += LevelOnUpdate;
    }

    private void AddHook(MethodInfo? method, ILContext.Manipulator manipulator)
    {
        // A null here means the reflected method lookup found nothing, so Register stops with an
        // exception.
        ArgumentNullException.ThrowIfNull(method, nameof(method));
        ArgumentNullException.ThrowIfNull(manipulator, nameof(manipulator));
        Logger.Debug("CelesteButtplugModule", $"Hooking into {method.Name}");

        // Kept in the list so Unregister can dispose it.
        _hooks.Add(new ILHook(method, manipulator));
    }

    public void Unregister()
    {
        foreach (var hook in _hooks)
        {
            hook.Dispose();
        }
        
        On.Celeste.Level.Update -= LevelOnUpdate;
    }

    private static Dictionary<Entity, string> _prevAnimations = new();
    private static void LevelOnUpdate(On.Celeste.Level.orig_Update orig, Level self)
    {
        // Only entities whose truncated position lies inside the level bounds are examined.
        var ghosts = self.Entities.Where(entity => self.Bounds.Contains((int)entity.X, (int)entity.Y)); // Gets culling for us

        foreach (var ghost in ghosts)
        {
            var ghostType = ghost.GetType(); // typeof(Ghost) doesn't work; Assembly's different since it's loaded in a module.
            if (ghostType != _ghostType) continue;  // So compare type to it...
            var ghostSprite = ghostType.GetField("Sprite", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(ghost) as Sprite;
            if (ghostSprite == null) continue;

            // If a ghost shows "idle", "idle", then "dash", "idle" is handled once and "dash"
            // once. A ghost seen for the first time is always handled.
            if (_prevAnimations.TryGetValue(ghost, out var animation))
            {
                if (animation == ghostSprite.LastAnimationID) continue;
            }

            _prevAnimations[ghost] = ghostSprite.LastAnimationID;
            
            var ghostInfo = ghostType.GetField("PlayerInfo")?.GetValue(ghost);
            var playerName = (string?)ghostInfo?.GetType().GetField("FullName")?.GetValue(ghostInfo);
            Logger.Debug("CelesteButtplugModule", playerName + ": " +  ghostSprite.LastAnimationID);
            // Animations not listed here are still recorded but raise no event.
            switch (ghostSprite.LastAnimationID)
            {
                case "dash":
                    MultiplayerEvents.Dash();
                    break;
                case "jumpSlow":
                case "jumpFast":
                    MultiplayerEvents.Jump();
                    break;
                case "duck":
                    MultiplayerEvents.Squeesh();
                    break;
                case "pickUp":
                    MultiplayerEvents.Pickup();
                    break;
                case "throw":
                    MultiplayerEvents.Throw();
                    break;
            }
        }
        
        // Ghosts are scanned before the original update runs, so events reflect the state left by
        // the previous frame.
        orig(self);
    }
}
