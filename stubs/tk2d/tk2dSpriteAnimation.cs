// Stand-in for the tk2d sprite library used by the game: sprite animations as plain data (a library
// of clips, clips of frames) and the animator that plays them by time. Showing a frame means calling
// SetSprite on the sprite of the same GameObject; nothing is drawn.
using UnityEngine;

/// <summary>A library of clips (a MonoBehaviour on a prefab in the game, so it can be instantiated).</summary>
public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

    /// <summary>The first clip with exactly this name, or null.</summary>
    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        if (clips == null) return null;
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null && clips[i].name == name) return clips[i];
        }
        return null;
    }
}

/// <summary>A named sequence of frames played at fps. Plain fields only, since the plugin copies all
/// instance fields by reflection.</summary>
public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }

    public string name;
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public WrapMode wrapMode = WrapMode.Loop;
}

/// <summary>One frame: a sprite of a collection.</summary>
public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
}

/// <summary>Plays clips of its Library on the tk2dBaseSprite of the same GameObject. Each Update
/// advances the clip by Time.deltaTime * ClipFps frames and shows the current frame.
/// Once and Single stop at their last (Single: first) frame; PingPong goes back and forth; every
/// other wrap mode loops over all frames.</summary>
public class tk2dSpriteAnimator : MonoBehaviour
{
    tk2dSpriteAnimation library;
    tk2dSpriteAnimationClip currentClip;
    float clipTime;
    bool playing;
    bool paused;
    bool disableRendererOnComplete;

    /// <summary>Plain data: the game skips updates while off screen unless this is set.</summary>
    public bool alwaysUpdateOffscreen;

    public tk2dSpriteAnimation Library
    {
        get { return library; }
        set { library = value; }
    }

    /// <summary>The clip last played (kept after it stops).</summary>
    public tk2dSpriteAnimationClip CurrentClip
    {
        get { return currentClip; }
    }

    /// <summary>Frames per second of the current clip; Play sets it to the clip's fps.</summary>
    public float ClipFps { get; set; }

    public tk2dBaseSprite Sprite
    {
        get { return GetComponent<tk2dBaseSprite>(); }
    }

    public Renderer renderer
    {
        get
        {
            var sprite = Sprite;
            return sprite != null ? sprite.renderer : GetComponent<Renderer>();
        }
    }

    /// <summary>The clip of Library with this name, or null.</summary>
    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        return library != null ? library.GetClipByName(name) : null;
    }

    /// <summary>Plays the named clip from its first frame. If that clip is already playing it keeps
    /// going (only ClipFps is reset). An unknown name does nothing.</summary>
    public void Play(string name)
    {
        var clip = GetClipByName(name);
        if (clip == null) return;
        disableRendererOnComplete = false;
        StartClip(clip);
    }

    /// <summary>Like Play; when the clip finishes (Once or Single) the renderer is disabled.</summary>
    public void PlayAndDisableRenderer(string name)
    {
        var clip = GetClipByName(name);
        if (clip == null) return;
        disableRendererOnComplete = true;
        StartClip(clip);
    }

    public void Stop()
    {
        playing = false;
        paused = false;
    }

    /// <summary>Freezes the current frame until Resume (the clip still counts as playing).</summary>
    public void Pause()
    {
        paused = true;
    }

    public void Resume()
    {
        paused = false;
    }

    /// <summary>True while the clip with this name is the current one and playing (paused or not).</summary>
    public bool IsPlaying(string name)
    {
        return playing && currentClip != null && currentClip.name == name;
    }

    /// <summary>Advances the current clip by deltaTime and shows its current frame. Does nothing
    /// while stopped or paused.</summary>
    public void UpdateAnimation(float deltaTime)
    {
        if (!playing || paused || currentClip == null) return;
        clipTime += deltaTime * ClipFps;
        ShowCurrentFrame();
    }

    void Update()
    {
        UpdateAnimation(Time.deltaTime);
    }

    void StartClip(tk2dSpriteAnimationClip clip)
    {
        ClipFps = clip.fps;
        if (playing && currentClip == clip) return;
        currentClip = clip;
        clipTime = 0f;
        playing = true;
        paused = false;
        ShowCurrentFrame();
    }

    void ShowCurrentFrame()
    {
        var frames = currentClip.frames;
        if (frames == null || frames.Length == 0) return;
        int n = frames.Length;
        // The small epsilon keeps float sums like 12 * (10 / 60f) from landing just below a frame boundary.
        int step = Mathf.FloorToInt(clipTime + 1e-4f);
        if (step < 0) step = 0;
        bool finished = false;
        int index;
        switch (currentClip.wrapMode)
        {
            case tk2dSpriteAnimationClip.WrapMode.Single:
                index = 0;
                finished = true;
                break;
            case tk2dSpriteAnimationClip.WrapMode.Once:
                index = step;
                if (index >= n - 1)
                {
                    index = n - 1;
                    finished = step >= n;
                }
                break;
            case tk2dSpriteAnimationClip.WrapMode.PingPong:
                int period = n > 1 ? 2 * n - 2 : 1;
                index = step % period;
                if (index >= n) index = period - index;
                break;
            default:
                index = step % n;
                break;
        }

        var frame = frames[index];
        var sprite = Sprite;
        if (frame != null && sprite != null)
        {
            var collection = frame.spriteCollection != null ? frame.spriteCollection : sprite.Collection;
            sprite.SetSprite(collection, frame.spriteId);
        }

        if (finished)
        {
            playing = false;
            if (disableRendererOnComplete)
            {
                var r = renderer;
                if (r != null) r.enabled = false;
            }
        }
    }
}
