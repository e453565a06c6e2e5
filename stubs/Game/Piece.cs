// Stand-in for the host game's Piece (global namespace): a buildable piece's name, category and whether it may be removed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        All = 100
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }
}
