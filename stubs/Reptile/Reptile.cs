// Stand-in for the game (namespace Reptile) and for Rewired, the input library the game reads the
// mouse and keyboard through: the world, its players (a character with a visual transform and the
// bones head, s1 and s2), the actions the plug-in patches, and Core's input chain as InputBlocker
// reaches it by reflection.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Reptile
{
    public class WorldHandler : MonoBehaviour
    {
        public static WorldHandler instance { get; private set; }

        private Player currentPlayer;

        /// <summary>Makes the world with the local player of that name, and the game's Core.</summary>
        public static WorldHandler Create(string playerName)
        {
            GameObject go = new GameObject("WorldHandler");
            instance = go.AddComponent<WorldHandler>();
            Core.Instance = go.AddComponent<Core>();
            instance.currentPlayer = instance.CreatePlayer(playerName);
            // In play the cursor is hidden and locked to the game.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            return instance;
        }

        public Player GetCurrentPlayer() => currentPlayer;

        /// <summary>A character in this world: root, visual transform, and the bones under it.</summary>
        public Player CreatePlayer(string name)
        {
            GameObject go = new GameObject("Player_" + name);
            Player player = go.AddComponent<Player>();
            player.playerName = name;
            player.visualTf = Bone("Visual", go.transform, Vector3.zero);
            Transform hips = Bone("root", player.visualTf, Vector3.zero);
            Transform s1 = Bone("s1", hips, new Vector3(0f, 1.0f, 0f));
            Transform s2 = Bone("s2", s1, new Vector3(0f, 0.3f, 0f));
            Bone("head", s2, new Vector3(0f, 0.3f, 0f));
            player.dieAbility = new DieAbility(player);
            player.danceAbility = new DanceAbility(player);
            return player;
        }

        private static Transform Bone(string name, Transform parent, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class Player : MonoBehaviour
    {
        public enum TrickType
        {
            NONE,
            Grind,
            Slide,
            WallRide,
            Grab,
            Rail,
            Air,
            SprayTag,
            SprayPaint,
            SprayToy,
            SprayCrew
        }

        internal string playerName;
        internal Transform visualTf;
        private bool usingEquippedMovestyle;
        public DieAbility dieAbility;
        public DanceAbility danceAbility;

        public string PlayerName => playerName;

        /// <summary>Switches between on foot and the equipped movestyle (skates, board, BMX).</summary>
        public void SwitchToEquippedMovestyle(bool set) => usingEquippedMovestyle = set;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLanded()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoTrick(TrickType type, string trickName = "", int trickNum = 0)
        {
        }
    }

    public abstract class Ability
    {
        protected readonly Player p;

        protected Ability(Player player) => p = player;

        public abstract void OnStartAbility();
    }

    public class DieAbility : Ability
    {
        public DieAbility(Player player) : base(player)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartAbility()
        {
        }
    }

    public class DanceAbility : Ability
    {
        public DanceAbility(Player player) : base(player)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartAbility()
        {
        }
    }

    public class Core : MonoBehaviour
    {
        public static Core Instance { get; internal set; }

        public GameInput GameInput { get; } = new GameInput();
    }

    public class GameInput
    {
        public RewiredMappingHandler rewiredMappingHandler = new RewiredMappingHandler();
    }

    public class RewiredMappingHandler
    {
        private readonly Rewired.Player player = new Rewired.Player();

        public Rewired.Player GetRewiredPlayer() => player;
    }
}

namespace Rewired
{
    public class Player
    {
        public ControllerHelper controllers { get; } = new ControllerHelper();

        public class ControllerHelper
        {
            public Controller Mouse { get; } = new Controller();
            public Controller Keyboard { get; } = new Controller();
        }
    }

    public class Controller
    {
        public bool enabled { get; set; } = true;
    }
}
