// Stand-in for the dfGUI (Daikon Forge GUI) library used by the game: the sprite animation tween (the
// loading-screen throbber) as plain state: whether it plays, in which direction and how it loops
// (no frames are stepped).
using UnityEngine;

public enum dfTweenLoopType
{
    Once = 0,
    Loop = 1
}

public class dfSpriteAnimation : MonoBehaviour
{
    /// <summary>When true, Start plays the animation forward.</summary>
    public bool AutoRun { get; set; }

    public dfTweenLoopType LoopType { get; set; } = dfTweenLoopType.Once;

    public bool IsPlaying { get; private set; }

    /// <summary>True when the animation was last started by PlayReverse.</summary>
    public bool IsReversed { get; private set; }

    void Start()
    {
        if (AutoRun) Play();
    }

    public void Play()
    {
        IsPlaying = true;
        IsReversed = false;
    }

    public void PlayReverse()
    {
        IsPlaying = true;
        IsReversed = true;
    }
}
