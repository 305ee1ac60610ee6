// The start: does the host's part, as BepInEx and the game do, and no more.
// Usage: example SELECTED-PIECE-NAME PLUGIN-ASSEMBLY...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using BepInEx;

public static class Program
{
    public static void Main(string[] args)
    {
        List<BaseUnityPlugin> plugins = Load(args.Skip(1));
        Send(plugins, "Awake");
        MakeWorld(args[0]).UpdatePlacement();
        foreach (Piece piece in Piece.s_allPieces)
            Console.WriteLine($"piece at {piece.m_position.X}: {(piece.m_repaired ? "repaired" : "damaged")}");
        Send(plugins, "OnDestroy");
    }

    /// <summary>Loads the named assemblies, as BepInEx loads its plugins folder, and creates every plug-in in them.</summary>
    public static List<BaseUnityPlugin> Load(IEnumerable<string> assemblies) =>
        assemblies.SelectMany(name => Assembly.Load(name).GetTypes())
            .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)))
            .Select(type => (BaseUnityPlugin)Activator.CreateInstance(type))
            .ToList();

    /// <summary>Sends a message to each plug-in that has a method for it, in load order, as the game does.</summary>
    public static void Send(List<BaseUnityPlugin> plugins, string message)
    {
        foreach (BaseUnityPlugin plugin in plugins)
            plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }

    /// <summary>A new world of three damaged pieces: the hovered one, one within the area radius and one beyond it.</summary>
    public static Player MakeWorld(string selectedPiece)
    {
        Piece.s_allPieces.Clear();
        foreach (float x in new[] { 0f, 5f, 50f })
            Piece.s_allPieces.Add(new Piece { m_name = "$piece_woodwall", m_position = new Vector3(x, 0, 0) });
        return new Player { m_hoveringPiece = Piece.s_allPieces[0], m_selectedPiece = new Piece { m_name = selectedPiece } };
    }
}
