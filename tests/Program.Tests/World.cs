using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StandIns;
using Unity.Netcode;
using UnityEngine;

namespace Program.Tests;

/// <summary>
/// Does BepInEx's part once per test run (the companions, then both plug-ins, from the folder the
/// bundles are copied to) and starts and ends in-process sessions around each test.
/// </summary>
internal static class World
{
    internal static readonly string ConfigDir =
        Path.Combine(Path.GetTempPath(), "program-tests-" + Environment.ProcessId, "config");

    private static readonly Type[] PluginTypes =
    {
        typeof(ZENRIRIXCore.CorePlugin),
        typeof(ZENRIRIXInteractions.InteractionsPlugin),
        typeof(MoreCompany.MainClass),
        typeof(MelleDor.DrabenoContentPlugin),
        typeof(LGUEmotes.Plugin)
    };

    /// <summary>
    /// Loads every plug-in that is not loaded yet (a test may have destroyed one).
    /// </summary>
    internal static void LoadPlugins()
    {
        Paths.PluginPath = AppContext.BaseDirectory;
        Paths.ConfigPath = ConfigDir;
        foreach (var type in PluginTypes)
        {
            var guid = ((BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))).GUID;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
                Chainloader.LoadPlugin(type, type.Assembly.Location);
        }
    }

    /// <summary>
    /// An in-process host with its round built; player 0 is the local player.
    /// </summary>
    internal static void Host(int players = 2)
    {
        LoadPlugins();
        var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : GameScene.CreateNetworkManager();
        nm.StartHostInProcess();
        GameScene.BuildRound(players);
        Frames.Step();
    }

    /// <summary>
    /// An in-process client that controls player <paramref name="index"/>, fed the host's assignment.
    /// </summary>
    internal static void Client(ulong clientId, int players = 2)
    {
        LoadPlugins();
        var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : GameScene.CreateNetworkManager();
        nm.StartClientInProcess(clientId);
        GameScene.BuildRound(players);
        Frames.Step();
    }

    /// <summary>
    /// Ends the session as a player leaving the lobby does.
    /// </summary>
    internal static void End()
    {
        GameScene.Disconnect();
        Frames.Step();
    }

    internal static void Run(float seconds) => Frames.Run(seconds);
}

/// <summary>
/// What the host sent a client over the wire, to hand to that client's handlers later.
/// </summary>
internal static class Wire
{
    internal static List<SentMessage> Sent(string prefix, ulong client = 1) =>
        NetworkManager.Singleton.CustomMessagingManager.Outbox
            .Where(m => m.Name.StartsWith(prefix, StringComparison.Ordinal) && m.TargetClientId == client)
            .ToList();

    internal static void DeliverAll(IEnumerable<SentMessage> messages, ulong sender = NetworkManager.ServerClientId)
    {
        foreach (var message in messages)
            NetworkManager.Singleton.CustomMessagingManager.Deliver(message.Name, sender, message.Bytes);
    }

    internal static byte[] Bytes<T>(T value) where T : unmanaged
    {
        using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(in value);
        return writer.ToArray();
    }
}
