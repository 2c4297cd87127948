using HarmonyLib;

namespace AnelMago;

// O golpe do Assassino: enquanto invisível, o primeiro golpe do jogador local recebe o bônus de
// ataque furtivo (o do próprio golpe ou, sem ele, o da arma). O bônus do golpe é zerado depois para
// não ser aplicado de novo, e a invisibilidade acaba.
[HarmonyPatch(typeof(Character), "Damage")]
public static class Character_Furtivo_Patch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (!Assassino.Ligado || hit == null) return;
        var jogador = Player.m_localPlayer;
        if (jogador == null || __instance == jogador) return;
        if (hit.GetAttacker() != jogador) return;

        float bonus = hit.m_backstabBonus;
        // A hit bonus of 1 or less means the hit has no sneak-attack bonus of its own, so the
        // weapon's value is used. For example, a weapon bonus of 3 turns 40 damage into 120.
        if (bonus <= 1f)
        {
            var arma = jogador.GetCurrentWeapon();
            if (arma != null && arma.m_shared != null)
                bonus = arma.m_shared.m_backstabBonus;
        }
        if (bonus > 1f) hit.m_damage.Modify(bonus);

        AnelMagoPlugin.Log.LogInfo("Assassino: golpe furtivo, dano x" + bonus.ToString("0.##"));
        hit.m_backstabBonus = 1f;

        Sons.Tocar("AssassinoGolpe", __instance.GetCenterPoint() - UnityEngine.Vector3.up);
        // Any hit by the local player ends the invisibility, even when no bonus applied.
        Assassino.Encerrar(jogador);
    }
}
