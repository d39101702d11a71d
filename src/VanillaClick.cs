using UnityEngine;

namespace ValheimPlayerScaling
{
    // O clique do próprio jogo: toca o som como o ButtonSfx toca (instanciando o prefab de som dele).
    // Sem nenhum ButtonSfx na cena, não toca nada.
    internal static class VanillaClick
    {
        internal static void Play()
        {
            foreach (ButtonSfx sfx in Object.FindObjectsByType<ButtonSfx>(FindObjectsSortMode.None))
            {
                if (sfx == null || sfx.m_sfxPrefab == null) continue;
                Object.Instantiate(sfx.m_sfxPrefab);
                return;
            }
        }
    }
}
