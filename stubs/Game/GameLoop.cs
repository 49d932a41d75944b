/*
 * Stand-in for the host game's own loop (not the real game): sets up a game manager with a world
 * and a local player, loads a mod's assembly by its IModApi class, steps frames (time, game
 * ticks, player updates, world tick, coroutines) and runs typed console commands.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>The host's start-up, frame loop and console.</summary>
public static class GameHost
{
    private static float tickCarry;

    /// <summary>Makes a fresh game manager, world and game timer, and returns the world.</summary>
    public static World StartWorld()
    {
        GameObject go = new GameObject("GameManager");
        GameManager.Instance = go.AddComponent<GameManager>();
        World world = new World { gameManager = GameManager.Instance };
        GameManager.Instance.World = world;
        GameTimer.Instance = new GameTimer();
        tickCarry = 0f;
        return world;
    }

    /// <summary>Spawns a player with an id in the world: the local one or a remote one.</summary>
    public static T SpawnPlayer<T>(World _world, int _entityId) where T : EntityPlayer, new()
    {
        T player = new GameObject("Player" + _entityId).AddComponent<T>();
        player.Init(_entityId);
        player.world = _world;
        if (player is EntityPlayerLocal local)
        {
            _world.SetPrimaryPlayer(local);
        }
        else
        {
            _world.Players.Add(player);
        }
        return player;
    }

    /// <summary>Loads a mod as the host does: makes its IModApi class and calls InitMod.</summary>
    public static Mod LoadMod(Assembly _assembly)
    {
        Mod mod = new Mod { Name = _assembly.GetName().Name };
        foreach (Type t in _assembly.GetTypes())
        {
            if (typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
            {
                ((IModApi)Activator.CreateInstance(t)).InitMod(mod);
            }
        }
        return mod;
    }

    /// <summary>
    /// One frame: time moves on, game ticks advance at 20 a second, the local player updates,
    /// the other players update live, each game tick runs the world tick, the local player's late
    /// update runs, and coroutines step once.
    /// </summary>
    public static void Frame(float _seconds = 1f / 20f)
    {
        Time.Advance(_seconds);
        World world = GameManager.Instance.World;
        EntityPlayerLocal local = world.GetPrimaryPlayer();
        if (local != null)
        {
            local.Update();
        }
        foreach (EntityPlayer p in new List<EntityPlayer>(world.Players))
        {
            if (p != local)
            {
                p.OnUpdateLive();
            }
        }
        tickCarry += _seconds * 20f;
        while (tickCarry >= 1f - 1e-4f)
        {
            tickCarry -= 1f;
            GameTimer.Instance.ticks++;
            world.OnUpdateTick(1f, default);
        }
        if (local != null)
        {
            local.LateUpdate();
        }
        MonoBehaviour.StepCoroutines();
    }

    /// <summary>Runs frames for a number of seconds.</summary>
    public static void RunSeconds(float _seconds, float _frameSeconds = 1f / 20f)
    {
        int frames = (int)Math.Round(_seconds / _frameSeconds);
        for (int i = 0; i < frames; i++)
        {
            Frame(_frameSeconds);
        }
    }

    /// <summary>Runs a typed console line: finds the command by name in the loaded assemblies and executes it.</summary>
    public static bool RunConsoleCommand(string _line)
    {
        List<string> words = new List<string>(_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (words.Count == 0)
        {
            return false;
        }
        string name = words[0];
        words.RemoveAt(0);
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException)
            {
                continue;
            }
            foreach (Type t in types)
            {
                if (!typeof(ConsoleCmdAbstract).IsAssignableFrom(t) || t.IsAbstract)
                {
                    continue;
                }
                ConsoleCmdAbstract cmd = (ConsoleCmdAbstract)Activator.CreateInstance(t);
                if (Array.IndexOf(cmd.getCommands(), name) >= 0)
                {
                    cmd.Execute(words, new CommandSenderInfo());
                    return true;
                }
            }
        }
        SdtdConsole.Instance.Output("Unknown command " + name);
        return false;
    }
}
