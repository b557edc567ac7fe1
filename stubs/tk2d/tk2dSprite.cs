// Stand-in for the tk2d sprite library used by the game: sprite collections, sprite definitions and
// sprites as plain data (nothing is drawn). A sprite shows the definition `spriteId` of its
// `Collection`; "showing" means its renderer's material is the definition's materialInst.
using UnityEngine;

/// <summary>A collection of sprite definitions (a MonoBehaviour on a prefab in the game).</summary>
public class tk2dSpriteCollectionData : MonoBehaviour
{
    /// <summary>A field, not a property: the plugin resizes it by ref and replaces it wholesale.</summary>
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];

    /// <summary>A property here, because the plugin looks it up with GetProperty.</summary>
    public string spriteCollectionName { get; set; }
}

/// <summary>One sprite of a collection: its material, corner positions, UVs and bounds. Plain
/// fields only, since the plugin copies all instance fields by reflection.</summary>
public class tk2dSpriteDefinition
{
    public string name;

    public Vector3 boundsDataCenter;
    public Vector3 boundsDataExtents;
    public Vector3 untrimmedBoundsDataCenter;
    public Vector3 untrimmedBoundsDataExtents;

    public Vector2 texelSize;

    /// <summary>Corners: bottom-left, bottom-right, top-left, top-right.</summary>
    public Vector3 position0;
    public Vector3 position1;
    public Vector3 position2;
    public Vector3 position3;

    public Vector2[] uvs;

    public Material material;
    public Material materialInst;
}

/// <summary>The base of every tk2d sprite. The sprite's MeshRenderer sits on the same GameObject (the
/// game requires it), so it is added when missing.</summary>
public abstract class tk2dBaseSprite : MonoBehaviour
{
    tk2dSpriteCollectionData collection;
    int _spriteId;

    public tk2dSpriteCollectionData Collection
    {
        get { return collection; }
        set { collection = value; }
    }

    /// <summary>Setting it shows that definition (its material goes on the renderer). The value is not
    /// clamped, so an id outside the collection shows nothing new.</summary>
    public int spriteId
    {
        get { return _spriteId; }
        set
        {
            _spriteId = value;
            UpdateMaterial();
        }
    }

    /// <summary>The renderer on this GameObject; a MeshRenderer is added if there is none.</summary>
    public Renderer renderer
    {
        get { return EnsureRenderer(); }
    }

    public float HeightOffGround { get; set; }

    /// <summary>Centre of the current definition's bounds in world space (transform position plus the
    /// local bounds; rotation and scale are ignored).</summary>
    public Vector2 WorldCenter
    {
        get { return (Vector2)transform.position + (Vector2)LocalBounds(false).center; }
    }

    public Vector2 WorldBottomLeft
    {
        get { return (Vector2)transform.position + (Vector2)LocalBounds(false).min; }
    }

    public Vector2 WorldTopRight
    {
        get { return (Vector2)transform.position + (Vector2)LocalBounds(false).max; }
    }

    void Awake()
    {
        EnsureRenderer();
    }

    /// <summary>Switches to a sprite of a collection and shows it. Returns true if the collection
    /// changed.</summary>
    public bool SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        bool switchedCollection = collection != newCollection;
        collection = newCollection;
        _spriteId = newSpriteId;
        UpdateMaterial();
        return switchedCollection;
    }

    /// <summary>Rebuilds the sprite from its current definition (here: re-applies its material).</summary>
    public void ForceBuild()
    {
        UpdateMaterial();
    }

    /// <summary>The definition shown, or null when the collection or id is missing or out of range.</summary>
    public tk2dSpriteDefinition GetCurrentSpriteDef()
    {
        if (collection == null || collection.spriteDefinitions == null) return null;
        if (_spriteId < 0 || _spriteId >= collection.spriteDefinitions.Length) return null;
        return collection.spriteDefinitions[_spriteId];
    }

    /// <summary>Local-space bounds of the current definition including its trimmed-away border.</summary>
    public Bounds GetUntrimmedBounds()
    {
        return LocalBounds(true);
    }

    /// <summary>Depth sorting is rendering, so nothing happens here.</summary>
    public void UpdateZDepth()
    {
    }

    /// <summary>Puts the current definition's materialInst on the renderer. Non-public and without
    /// overloads: the plugin finds it by reflection.</summary>
    protected virtual void UpdateMaterial()
    {
        var def = GetCurrentSpriteDef();
        if (def == null || def.materialInst == null) return;
        var r = EnsureRenderer();
        if (r != null) r.sharedMaterial = def.materialInst;
    }

    Renderer EnsureRenderer()
    {
        var r = GetComponent<Renderer>();
        if (r == null) r = gameObject.AddComponent<MeshRenderer>();
        return r;
    }

    /// <summary>The definition's bounds data, in the game's layout (center, and the full size stored in
    /// the "extents" field). A definition without bounds data falls back to its four corners (in x and
    /// y).</summary>
    Bounds LocalBounds(bool untrimmed)
    {
        var def = GetCurrentSpriteDef();
        if (def == null) return new Bounds(Vector3.zero, Vector3.zero);
        if (untrimmed && def.untrimmedBoundsDataExtents != Vector3.zero)
            return new Bounds(def.untrimmedBoundsDataCenter, def.untrimmedBoundsDataExtents);
        if (def.boundsDataExtents != Vector3.zero)
            return new Bounds(def.boundsDataCenter, def.boundsDataExtents);
        Vector2 min = Vector2.Min(Vector2.Min(def.position0, def.position1), Vector2.Min(def.position2, def.position3));
        Vector2 max = Vector2.Max(Vector2.Max(def.position0, def.position1), Vector2.Max(def.position2, def.position3));
        return new Bounds((min + max) * 0.5f, max - min);
    }
}

/// <summary>The ordinary quad sprite.</summary>
public class tk2dSprite : tk2dBaseSprite
{
}
