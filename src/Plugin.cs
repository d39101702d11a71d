using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlayerScaling
{
    // Dependências suaves: só garantem a ordem de carga; os mods de raça são checados no Start
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("galvomex.valheimbarber", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("galvomex.valheimtattoos", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("galvomex.valheimracesfantasy", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("galvomex.valheimracesnorse", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "galvomex.valheimplayerscaling";
        public const string ModName = "ValheimPlayerScaling";
        public const string ModVersion = "1.0.1";

        /// <summary>
        /// These must match the race GUIDs in the soft dependency attributes above.
        /// </summary>
        internal const string RacesFantasyGUID = "galvomex.valheimracesfantasy";
        internal const string RacesNorseGUID = "galvomex.valheimracesnorse";

        internal static new ManualLogSource Log;
        internal static Harmony Harmony;
        internal static ConfigFile Cfg;
        internal static ConfigEntry<float> CfgMinHeight;
        internal static ConfigEntry<float> CfgMaxHeight;
        internal static ConfigEntry<bool> CfgBodyShape;

        // mod de raça na roda: o tamanho fica o da raça e o peso/músculos entram
        // no corpo dela (ela aplica a forma em cima do que vem do jogo). Detectado
        // no Start, quando todos os mods já carregaram.
        internal static bool RaceMod;
        /// <summary>
        /// With a race mod, ApplyHeight always gets 1 and the race keeps its own size.
        /// </summary>
        internal static bool HeightEnabled { get { return !RaceMod; } }
        /// <summary>
        /// True when Cfg was never bound, as on a dedicated server where Awake returns early.
        /// </summary>
        internal static bool ShapeEnabled { get { return CfgBodyShape == null || CfgBodyShape.Value; } }
        
        private void Awake()
        {
            Log = Logger;
            
            // Servidor dedicado não tem render: o mod é só do cliente
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Log.LogInfo("ValheimPlayerScaling: servidor dedicado detectado, mod inativo (é só client-side).");
                // Cfg stays null here, and ShapeEnabled treats that as on.
                return; // sem Harmony aplicado e sem componente
            }
            string cfgDir = Path.Combine(Paths.ConfigPath, ModName);
            Directory.CreateDirectory(cfgDir);
            Cfg = new ConfigFile(Path.Combine(cfgDir, "ValheimPlayerScaling.cfg"), true, Info.Metadata);
            // The ranges keep 1 always selectable: min is at most 1 and max is at least 1.
            CfgMinHeight = Cfg.Bind("Geral", "AlturaMinima", 0.85f,
                new ConfigDescription("Menor altura que dá pra escolher (1 = normal). Vale também pro que você vê dos outros jogadores.\nSmallest height you can pick (1 = normal). Also applies to how you see other players.",
                    new AcceptableValueRange<float>(0.5f, 1f)));
            CfgMaxHeight = Cfg.Bind("Geral", "AlturaMaxima", 1.15f,
                new ConfigDescription("Maior altura que dá pra escolher (1 = normal). Vale também pro que você vê dos outros jogadores.\nTallest height you can pick (1 = normal). Also applies to how you see other players.",
                    new AcceptableValueRange<float>(1f, 1.5f)));
            CfgBodyShape = Cfg.Bind("Geral", "PesoEMusculos", true,
                "Liga os sliders de Peso e Músculos (mudam a malha do corpo e da armadura). false = só altura, na sua tela.\nEnables the Weight and Muscles sliders (they reshape the body and armor mesh). false = height only, on your screen.");
            // Init runs before patching so T has its folder once any hook fires.
            Loc.Init(cfgDir); // procura o idioma do jogo em config/ValheimPlayerScaling/translations/<Idioma>.txt
            Harmony = new Harmony(ModGUID);
            Patches.Apply(Harmony);
            Log.LogInfo(ModName + " " + ModVersion + " carregado.");
        }

        private void Start()
        {
            var plugins = Chainloader.PluginInfos;
            // RaceMod stays false until Start runs; ScaleBody reads it on every Apply, so it takes
            // effect on the next check.
            RaceMod = plugins.ContainsKey(RacesFantasyGUID) || plugins.ContainsKey(RacesNorseGUID);
            if (RaceMod) Log.LogInfo("Mod de raça encontrado: o tamanho fica o da raça e o peso/músculos entram no corpo da raça.");
        }
                    
        private void OnDestroy()
        {
             // This removes only this mod's Harmony ID. It is null on a dedicated server.
             Harmony?.UnpatchAll(ModGUID);
        }
    }
}
