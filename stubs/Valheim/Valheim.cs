// Stand-in for the game's own classes: only what the plug-in, the mods' stand-ins and the start use.
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

public class ItemDrop
{
    public class ItemData { }
}

public class Piece
{
    /// <summary>The pieces in the world.</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name;
    public Vector3 m_position;
    public bool m_repaired;
}

public class Player
{
    public Piece m_hoveringPiece;
    public Piece m_selectedPiece;

    public Piece GetHoveringPiece() => m_hoveringPiece;

    public Piece GetSelectedPiece() => m_selectedPiece;

    /// <summary>The build key, pressed with the hammer out. Kept whole, so that patches to it take.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement() => Repair(new ItemDrop.ItemData(), m_selectedPiece);

    /// <summary>
    /// Repairs the piece hovered now. The game's Repair is large and never inlined; this one is kept
    /// from being inlined too, so that a prefix on it always runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (m_hoveringPiece != null)
            m_hoveringPiece.m_repaired = true;
    }
}
