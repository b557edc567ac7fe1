// Stand-in for the dfGUI (Daikon Forge GUI) library used by the game: the GUI manager and its controls
// (labels, sprites, texture sprites) as components holding their state as plain data (nothing is drawn).
using System;
using UnityEngine;

[Flags]
public enum dfAnchorStyle
{
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 4,
    Right = 8
}

public enum dfPivotPoint
{
    TopLeft = 0,
    MiddleCenter = 4
}

/// <summary>The root of a GUI; controls sit below it in the hierarchy.</summary>
public class dfGUIManager : MonoBehaviour
{
}

/// <summary>The base of every control. Values are held as set: Opacity is not clamped, and IsVisible
/// is the control's own flag (parents are not consulted).</summary>
public class dfControl : MonoBehaviour
{
    /// <summary>A public field here (the game's assembly is used publicized; in dfGUI it is a protected
    /// serialized field behind ZOrder).</summary>
    public int zindex = int.MaxValue;

    public bool IsVisible { get; set; } = true;

    public float Opacity { get; set; } = 1f;

    /// <summary>A Color32, so its alpha is a byte.</summary>
    public Color32 Color { get; set; } = new Color32(255, 255, 255, 255);

    public bool IsInteractive { get; set; } = true;

    public bool IsLocalized { get; set; }

    public dfAnchorStyle Anchor { get; set; } = dfAnchorStyle.Top | dfAnchorStyle.Left;

    public dfPivotPoint Pivot { get; set; } = dfPivotPoint.TopLeft;

    public Vector2 Size { get; set; }

    public Vector3 Position { get; set; }
}

public class dfLabel : dfControl
{
    public string Text { get; set; } = "";
}

/// <summary>A control showing a whole texture.</summary>
public class dfTextureSprite : dfControl
{
    public Texture Texture { get; set; }
}

/// <summary>A control showing an item of an atlas (the game's conversation portrait is one).</summary>
public class dfSprite : dfControl
{
    public dfAtlas Atlas { get; set; }
}
