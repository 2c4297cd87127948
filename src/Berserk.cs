using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AnelMago
{
    /// <summary>
    /// Efeito do Guerreiro: furia por um tempo. Quanto menos vida, mais dano por golpe.
    ///
    /// Como o jogo manda (fato):
    ///  - o dano que voce causa passa por Character.Damage: la o "hit" tem o atacante;
    ///  - o que voce recebe passa por Character.RPC_Damage: os argumentos vem "embrulhados"
    ///    em um array, por isso o patch pesquisa o HitData.
    /// </summary>
    public static class Berserk
    {
        /// <summary>
        /// One static fury state, driven only for the local player.
        /// </summary>
        public static bool Ligado;
        public static float Fim;

        static readonly HashSet<string> jaDisse = new HashSet<string>();

        /// <summary>Diz no log cada erro ou trecho pulado, uma vez so por tipo.</summary>
        public static void Dizer(string chave, string texto, bool aviso)
        {
            // Add returns false for a key already seen, so each key logs once per session.
            if (!jaDisse.Add(chave))
            {
                return;
            }
            if (aviso)
            {
                AnelMagoPlugin.Log.LogWarning("Guerreiro: " + texto);
            }
            else
            {
                AnelMagoPlugin.Log.LogInfo("Guerreiro: " + texto);
            }
        }

        public static void Usar(Player jogador)
        {
            // If the cooldown refuses, nothing changes: no health cost, no fury.
            if (!Recargas.Tentar(jogador, "Guerreiro", AnelMagoPlugin.BerserkRecarga.Value))
            {
                return;
            }

            Ligado = true;
            // Uses scaled Time.time, unlike the swap wait, which uses real time.
            Fim = Time.time + AnelMagoPlugin.BerserkDuracao.Value;

            // Clamped to 0..1. With health 80 and cost 0.25 the result is 60. The floor of 1 means
            // the cost alone never kills.
            var custo = Mathf.Clamp01(AnelMagoPlugin.BerserkCustoDeVida.Value);
            if (custo > 0f)
            {
                try
                {
                    jogador.SetHealth(Mathf.Max(1f, jogador.GetHealth() * (1f - custo)));
                }
                catch (System.Exception e)
                {
                    Dizer("vida", "nao deu para tirar a vida: " + e.Message, true);
                }
            }

            Movimento.Aplicar(jogador, AnelMagoPlugin.BerserkVelocidade.Value);
            AnelEfeitos.Aplicar(jogador, "Guerreiro");
            Sons.Tocar(jogador, "Guerreiro");
        }

        public static void Encerrar(Player jogador)
        {
            if (!Ligado)
            {
                return;
            }

            // Flags are cleared before the restore, so a throw below still leaves the fury off.
            Ligado = false;
            Fim = 0f;
            try
            {
                if (jogador != null)
                {
                    Movimento.Restaurar(jogador);
                    AnelEfeitos.Remover(jogador, "Guerreiro");
                }
            }
            catch (System.Exception e)
            {
                Dizer("encerrar", "erro ao encerrar: " + e.Message, true);
            }
        }

        /// <summary>
        /// Quanto mais perto de morrer, mais dano (em %).
        /// Interpolado pela vida atual: com tudo cheio eh o minimo, sem vida eh o maximo.
        /// </summary>
        public static float BonusDeDano(Player jogador)
        {
            // With base 0.2, max 0.8 and health at 25%: carencia 0.75, bonus 0.65, so hits are
            // multiplied by 1.65.
            var carencia = 1f - Mathf.Clamp01(jogador.GetHealthPercentage());
            return Mathf.Lerp(AnelMagoPlugin.BerserkDanoBase.Value, AnelMagoPlugin.BerserkDanoMax.Value, carencia);
        }
    }

    /// <summary>Acabou o tempo ou morreu: volta ao normal sozinho.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Player_Berserk_Patch
    {
        static void Postfix(Player __instance)
        {
            if (!Berserk.Ligado || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (__instance.IsDead() || Time.time >= Berserk.Fim)
            {
                Berserk.Encerrar(__instance);
            }
        }
    }

    /// <summary>
    /// Dano que voce causa, a cada golpe enquanto a furia dura.
    /// Se o "hit" nao indicar que foi voce, o dano fica como esta.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_BerserkDano_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (!Berserk.Ligado || hit == null)
            {
                return;
            }

            var jogador = Player.m_localPlayer;
            // Self-damage is not boosted.
            if (jogador == null || __instance == jogador)
            {
                return;
            }

            if (hit.GetAttacker() != jogador)
            {
                return;
            }

            var bonus = Berserk.BonusDeDano(jogador);
            // Scales every damage type in the hit.
            hit.m_damage.Modify(1f + bonus);
            // Because of the fixed key, only the first boosted hit is logged.
            Berserk.Dizer("dano", "primeiro golpe com dano +" + (bonus * 100f).ToString("0") + "%", false);
        }
    }

    /// <summary>
    /// Dano que voce recebe.
    /// Os argumentos chegam "embrulhados" num array: se nenhum for HitData,
    /// o guerreiro segue recebendo dano normal.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Character_BerserkRecebido_Patch
    {
        static void Prefix(Character __instance, object[] __args)
        {
            if (!Berserk.Ligado || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (__args == null)
            {
                return;
            }

            foreach (var arg in __args)
            {
                if (arg is HitData hit)
                {
                    // Only the first HitData is scaled, by the configured multiplier.
                    hit.m_damage.Modify(AnelMagoPlugin.BerserkDanoRecebido.Value);
                    return;
                }
            }
        }
    }
}
