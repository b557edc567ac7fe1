// Stand-in for the PlayMaker state-machine library the game's NPCs run on: an FSM's named int
// variables and its Start. The NPC's FSM reads its variables back for what it shows and charges.
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class NamedVariable
    {
        public string Name { get; set; }
    }

    public class FsmInt : NamedVariable
    {
        int _value;
        public FsmInt() { }
        public FsmInt(string name) { Name = name; }

        public int Value
        {
            get => _value;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _value = value;
        }
    }

    public class FsmVariables
    {
        public FsmInt[] IntVariables { get; set; } = new FsmInt[0];
        public FsmInt GetFsmInt(string name) => IntVariables.FirstOrDefault(v => v.Name == name);
    }

    public class Fsm
    {
        public string Name { get; set; }
        public FsmVariables Variables { get; set; } = new FsmVariables();
    }
}

public class PlayMakerFSM : MonoBehaviour
{
    public Fsm Fsm { get; set; } = new Fsm();
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Host side: the NPC's FSM taking its price: its SetFsmInt action stores the price in the
    /// int variable, then the coins taken from the player are what the variable holds.</summary>
    public int Charge(PlayerController player, string variable, int price)
    {
        var v = Fsm.Variables.GetFsmInt(variable);
        v.Value = price;
        player.carriedConsumables.Currency -= v.Value;
        return v.Value;
    }
}
