// Stand-in for the tk2d text mesh used by the game (SpeedrunTimer.tk2dTarget): a component holding its
// text as plain data (nothing is drawn).
using UnityEngine;

public class tk2dTextMesh : MonoBehaviour
{
    public string text { get; set; } = "";
}
