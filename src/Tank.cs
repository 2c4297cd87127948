/*
 * Runs the Tank ring ability. Activation starts a cooldown, slows the player, taunts hostile
 * untamed creatures within the radius and gives them a weakness status. While the effect lasts, a
 * Player.Update postfix keeps a running total of health lost, taunts again every half second and
 * ends the effect on death or timeout. Two damage prefixes read this state: one shrinks hits the
 * local player takes by a reduction that grows with health lost, the other multiplies player hits
 * on creatures that carry the weakness status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AnelMago
{
    // Tank: provoca todas as criaturas agressivas em um raio e recebe menos dano (base + mais conforme perde vida durante o efeito)
    public static class Tank
    {
        /// <summary>
        /// Ligado and Fim are read by the patches. vidaPerdida and ultimaVida track health lost
        /// since activation, and proximaProvocacao is the Time.time of the next taunt.
        /// </summary>
        public static bool Ligado = false;
        public static float Fim = 0f;
        private static float vidaPerdida = 0f;
        private static float ultimaVida = 0f;
        private static float proximaProvocacao = 0f;
        /// <summary>
        /// Private MonsterAI and BaseAI members looked up once by reflection. A null result is
        /// checked where it is used, so a missing member does not fail at load.
        /// </summary>
        private static readonly FieldInfo campoAlvo = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo campoAlvoEstatico = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly MethodInfo metodoAlerta = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
        private static readonly HashSet<string> jaDisse = new HashSet<string>();

        /// <summary>
        /// Logs each key at most once per session, so per-creature errors and per-use messages
        /// cannot flood the log; later calls with the same key are dropped even if the text
        /// differs.
        /// </summary>
        private static void Dizer(string chave, string texto, bool aviso)
        {
            if (!jaDisse.Add(chave)) return;
            if (aviso) AnelMagoPlugin.Log.LogWarning("Tank: " + texto);
            else AnelMagoPlugin.Log.LogInfo("Tank: " + texto);
        }

        /// <summary>
        /// Does nothing unless Recargas grants the cooldown. ultimaVida is seeded with the current
        /// health so damage taken before activation is not counted. The first taunt runs right
        /// away, so the next is set half a second later. Weakness is applied only here, once per
        /// activation, while taunting repeats.
        /// </summary>
        public static void Usar(Player jogador)
        {
            if (!Recargas.Tentar(jogador, "Tank", AnelMagoPlugin.TankRecarga.Value)) return;
            Ligado = true;
            Fim = Time.time + AnelMagoPlugin.TankDuracao.Value;
            vidaPerdida = 0f;
            ultimaVida = jogador.GetHealth();
            proximaProvocacao = Time.time + 0.5f;
            Movimento.Aplicar(jogador, AnelMagoPlugin.TankVelocidade.Value);
            AnelEfeitos.Aplicar(jogador, "Tank");
            Sons.Tocar(jogador, "Tank");
            Provocar(jogador);
            Enfraquecer(jogador);
        }

        // deixa as criaturas no raio mais fracas (recebem mais dano) por alguns segundos
        private static void Enfraquecer(Player jogador)
        {
            float raio = AnelMagoPlugin.TankRaio.Value;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // The same filter as in Provocar: living, untamed, non-player characters within
                // the radius that BaseAI counts as enemies of the player.
                if (c == null || c == jogador || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, jogador.transform.position) > raio) continue;
                if (!BaseAI.IsEnemy(c, jogador)) continue;
                // The try covers one creature at a time, so a failure on one does not stop the
                // rest.
                try
                {
                    SEMan se = c.GetSEMan();
                    if (se == null) continue;
                    se.AddStatusEffect(AnelEfeitos.HashFraqueza, true, 0, 0f, -1);
                    Sons.SoVisual("Fraqueza", c.GetCenterPoint());
                    n++;
                }
                catch (Exception e)
                {
                    Dizer("fraqueza", "falhou ao enfraquecer uma criatura: " + e.Message, true);
                }
            }
            // Because Dizer logs each key once, the count in this message comes from the first
            // activation only.
            Dizer("enfraqueceu", "fraqueza aplicada (a primeira vez: " + n + " criaturas)", false);
        }

        public static void Encerrar(Player jogador)
        {
            // The Ligado guard makes repeated calls from the timeout, death and ring-swap paths
            // harmless. The flag is cleared before speed is restored, so a failure in that step
            // still leaves the effect off.
            if (!Ligado) return;
            Ligado = false;
            Fim = 0f;
            try
            {
                if (jogador != null)
                {
                    Movimento.Restaurar(jogador);
                    AnelEfeitos.Remover(jogador, "Tank");
                }
            }
            catch (Exception e)
            {
                Dizer("encerrar", "erro ao encerrar: " + e.Message, true);
            }
        }

        /// <summary>
        /// Adds only decreases since the last frame. Healing moves the baseline up but never lowers
        /// vidaPerdida, so losing 30, healing 30 and losing 30 again counts as 60.
        /// </summary>
        public static void Atualizar(Player jogador)
        {
            float vida = jogador.GetHealth();
            if (vida < ultimaVida) vidaPerdida += ultimaVida - vida;
            ultimaVida = vida;
            if (Time.time >= proximaProvocacao)
            {
                proximaProvocacao = Time.time + 0.5f;
                Provocar(jogador);
            }
        }

        /// <summary>
        /// The extra reduction is DefesaPorDez for each tenth of max health lost, capped at
        /// DefesaMax, and the total is clamped to 0 to 0.9. With the defaults and 200 max health,
        /// losing 60 is 3 tenths, so extra = min(0.30, 0.15) = 0.15 and the total is 0.45. Zero max
        /// health skips the extra part, which avoids dividing by zero.
        /// </summary>
        public static float Reducao(Player jogador)
        {
            float extra = 0f;
            float maxVida = jogador.GetMaxHealth();
            if (maxVida > 0f)
            {
                float decimo = maxVida * 0.1f;
                extra = Mathf.Min(AnelMagoPlugin.TankDefesaMax.Value, AnelMagoPlugin.TankDefesaPorDez.Value * (vidaPerdida / decimo));
            }
            return Mathf.Clamp(AnelMagoPlugin.TankReducaoBase.Value + extra, 0f, 0.9f);
        }

        /// <summary>
        /// Taunts by writing the player into MonsterAI's private target field, clearing any static
        /// target and calling SetAlerted(true). Only characters with a MonsterAI component are
        /// affected.
        /// </summary>
        private static void Provocar(Player jogador)
        {
            if (campoAlvo == null)
            {
                Dizer("alvo", "campo m_targetCreature nao encontrado em MonsterAI (nao da para provocar)", true);
                return;
            }
            float raio = AnelMagoPlugin.TankRaio.Value;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == jogador || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, jogador.transform.position) > raio) continue;
                if (!BaseAI.IsEnemy(c, jogador)) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                try
                {
                    campoAlvo.SetValue(ai, jogador);
                    if (campoAlvoEstatico != null) campoAlvoEstatico.SetValue(ai, null);
                    if (metodoAlerta != null) metodoAlerta.Invoke(ai, new object[] { true });
                    n++;
                }
                catch (Exception e)
                {
                    Dizer("provocar", "falhou ao provocar uma criatura: " + e.Message, true);
                }
            }
            if (n > 0) Dizer("provocou", "provocou criaturas (a primeira vez: " + n + ")", false);
        }
    }

    // atualiza o efeito do Tank e encerra quando o tempo acaba ou o jogador morre
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Player_Tank_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (!Tank.Ligado || __instance != Player.m_localPlayer) return;
            if (__instance.IsDead() || Time.time >= Tank.Fim)
            {
                Tank.Encerrar(__instance);
                return;
            }
            Tank.Atualizar(__instance);
        }
    }

    // reduz o dano que o jogador recebe durante o efeito do Tank
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Character_Tank_Patch
    {
        /// <summary>
        /// Returns the first HitData among the patched method's arguments, or null. The prefix gets
        /// the arguments as __args rather than as a named parameter.
        /// </summary>
        public static HitData AcharGolpe(object[] args)
        {
            if (args == null) return null;
            foreach (object o in args)
            {
                HitData h = o as HitData;
                if (h != null) return h;
            }
            return null;
        }

        private static void Prefix(Character __instance, object[] __args)
        {
            if (!Tank.Ligado || __instance != Player.m_localPlayer) return;
            HitData golpe = AcharGolpe(__args);
            if (golpe == null) return;
            // With a 0.45 reduction, every damage type of the incoming hit is scaled by 0.55
            // before RPC_Damage applies it.
            golpe.m_damage.Modify(1f - Tank.Reducao(Player.m_localPlayer));
        }
    }

    // fraqueza do Tank: a criatura com o efeito recebe mais dano de qualquer jogador até ele acabar
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_Fraqueza_Patch
    {
        /// <summary>
        /// Acts only while the creature still carries the weakness status. With the default of 1.5,
        /// a 40-damage hit becomes 60.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            Character atacante = hit.GetAttacker();
            if (atacante == null || !atacante.IsPlayer()) return;
            SEMan se = __instance.GetSEMan();
            if (se == null || !se.HaveStatusEffect(AnelEfeitos.HashFraqueza)) return;
            hit.m_damage.Modify(AnelMagoPlugin.TankFraqueza.Value);
        }
    }
}
