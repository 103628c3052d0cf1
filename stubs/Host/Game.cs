/*
 * Stand-in for the game and its mod loader. It loads the mod as the loader does, from the
 * assembly's MelonInfo attribute, with its Harmony patches applied and BoneLib present, then runs
 * frames at 90 a second and carries out the player's actions: loading a level, walking, looking,
 * dying and using the menu.
 */
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host;

public class Game
{
    private const float FrameSeconds = 1f / 90f;

    public MelonMod Mod { get; }
    public RigManager Rig { get; private set; } = null!;
    private (string Barcode, Vector3 Spawn, bool Reload, string Title) _level;

    public Game(string modAssembly = "SpawnMaster")
    {
        var assembly = Assembly.Load(modAssembly);
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        new Harmony(info.Name).PatchAll(assembly);
        Assembly.Load("BoneLib");
        Mod.OnInitializeMelon();
        Mod.OnLateInitializeMelon();
    }

    public void Frame()
    {
        Time.deltaTime = FrameSeconds;
        Time.realtimeSinceStartup += FrameSeconds;
        Mod.OnUpdate();
        MelonCoroutines.RunFrame();
    }

    public void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / FrameSeconds); i++) Frame();
    }

    /// <summary>
    /// A new rig stands at the level's spawn point with its checkpoint there; the first two
    /// seconds of the level then run, as the game does while it settles.
    /// </summary>
    public void Level(string barcode, Vector3 spawn, bool reloadLevelOnDeath, string title)
    {
        _level = (barcode, spawn, reloadLevelOnDeath, title);
        SceneManager.LoadScene(title);
        var health = new Player_Health { reloadLevelOnDeath = reloadLevelOnDeath };
        health.spawn_points.Add(new Transform { position = spawn });
        Rig = new RigManager { health = health, checkpointPosition = spawn };
        health._rigManager = Rig;
        Rig.Teleport(spawn, Vector3.forward, true);
        Player.RigManager = Rig;
        Mod.OnSceneWasLoaded(0, title);
        Hooking.OnLevelLoaded?.Invoke(new LevelInfo(barcode, title));
        Wait(2f);
    }

    public void Move(Vector3 position) => Rig.Teleport(position, Rig.physicsRig.m_head.forward, false);

    public void Look(Vector3 direction) => Rig.physicsRig.m_head.forward = direction.normalized;

    /// <summary>
    /// The player dies where they stand and lies dead for a second; then the level loads again
    /// if it still reloads on death, or else the game revives the player in one frame.
    /// </summary>
    public void Die()
    {
        var health = (Player_Health)Rig.health;
        health.Death();
        Hooking.OnPlayerDeath?.Invoke(Rig);
        Wait(1f);
        if (health.reloadLevelOnDeath)
        {
            Level(_level.Barcode, _level.Spawn, _level.Reload, _level.Title);
            return;
        }
        health.Respawn();
        Hooking.OnPlayerResurrected?.Invoke(Rig);
        health.TELEPORTONESECOND();
        Frame();
    }

    public string Where() =>
        $"feet {Rig.physicsRig.feet.transform.position} facing {Rig.physicsRig.m_head.forward} " +
        $"checkpoint {Rig.checkpointPosition} {(Rig.health.alive ? "alive" : "dead")}";

    public string Menu()
    {
        var text = new StringBuilder();
        void List(Page page, string indent)
        {
            foreach (var element in page.Elements)
            {
                text.AppendLine(element switch
                {
                    Page => $"{indent}{element.Name} >",
                    BoolElement toggle => $"{indent}[{(toggle.Value ? "x" : " ")}] {element.Name}",
                    _ => $"{indent}{element.Name}",
                });
                if (element is Page subpage) List(subpage, indent + "  ");
            }
        }
        List(Page.Root, string.Empty);
        return text.ToString();
    }

    /// <summary>
    /// Presses the element of that name on any page: a toggle flips and its callback runs, a
    /// function runs. Returns false when no element has that name.
    /// </summary>
    public bool Press(string name)
    {
        Element? Find(Page page) => page.Elements.FirstOrDefault(e => e.Name == name)
            ?? page.Elements.OfType<Page>().Select(Find).FirstOrDefault(e => e != null);
        switch (Find(Page.Root))
        {
            case BoolElement toggle:
                toggle.Value = !toggle.Value;
                toggle.Callback(toggle.Value);
                return true;
            case FunctionElement function:
                function.Callback();
                return true;
            default:
                return false;
        }
    }
}
