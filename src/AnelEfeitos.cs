/*
 * Builds one status effect per ring class through Jotunn, plus a Fraqueza effect alongside Tank,
 * each named "SE_Anel" + class. Aplicar and Remover find effects only by the stable hash of that
 * same name, so the strings in Criar and Hash must match. A Harmony postfix on
 * Skills.GetSkillLevel adds a configured bonus to the elemental and blood magic levels while
 * EterInfinito.Ativo is true.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AnelMago
{
    // Os buffs do anel.
    public static class AnelEfeitos
    {
        public static int Hash(string classe)
        {
            // Same string as the effect name set in Criar, so Hash("Fraqueza") equals
            // HashFraqueza.
            return StringExtensionMethods.GetStableHashCode("SE_Anel" + classe);
        }

        // um efeito por classe; cada um cria o próprio e registra no Jotunn
        public static void Registrar(string classe, Sprite icone)
        {
            try
            {
                float duracao;
                // Each class reads its duration from its own config entry. An unknown class
                // returns before anything is created.
                switch (classe)
                {
                    case "Mago": duracao = AnelMagoPlugin.Duracao.Value; break;
                    case "Arqueiro": duracao = AnelMagoPlugin.DashBonusPrazo.Value; break;
                    case "Assassino": duracao = AnelMagoPlugin.AssassinoDuracao.Value; break;
                    case "Tank": duracao = AnelMagoPlugin.TankDuracao.Value; break;
                    case "Guerreiro": duracao = AnelMagoPlugin.BerserkDuracao.Value; break;
                    default: return;
                }
                Criar(classe, AnelTextos.NomeDaHabilidade(classe), AnelTextos.Dica(classe), duracao, icone);
                // Fraqueza is registered only together with Tank and reuses the Tank icon.
                if (classe == "Tank")
                    Criar("Fraqueza", "Fraqueza", AnelTextos.DicaFraqueza(), AnelMagoPlugin.TankFraquezaDuracao.Value, icone);
            }
            catch (Exception ex)
            {
                AnelMagoPlugin.Log.LogError("Falha ao criar o efeito de " + classe + ": " + ex.Message);
            }
        }

        private static void Criar(string classe, string titulo, string dica, float duracao, Sprite icone)
        {
            // The effect is a base StatusEffect, carrying only name, tooltip, icon and lifetime.
            StatusEffect efeito = ScriptableObject.CreateInstance<StatusEffect>();
            efeito.name = "SE_Anel" + classe;
            efeito.m_name = titulo;
            efeito.m_tooltip = dica;
            efeito.m_icon = icone;
            efeito.m_ttl = duracao;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(efeito, false));
            AnelMagoPlugin.Log.LogInfo("Efeito SE_Anel" + classe + " criado");
        }

        public static void Aplicar(Player jogador, string classe)
        {
            SEMan seMan = jogador.GetSEMan();
            if (seMan == null) return;
            seMan.AddStatusEffect(Hash(classe), true, 0, 0f, -1);
        }

        public static void Remover(Player jogador, string classe)
        {
            SEMan seMan = jogador.GetSEMan();
            if (seMan == null) return;
            seMan.RemoveStatusEffect(Hash(classe), true);
        }

        // Fraqueza do tanque
        public static readonly int HashFraqueza = StringExtensionMethods.GetStableHashCode("SE_AnelFraqueza");
    }

    // Mago: +bonus nas habilidades elemental e de sangue enquanto EterInfinito estiver ativo.
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    public static class Skills_Mago_Patch
    {
        /// <summary>
        /// Skill types are resolved by enum name once, on first use; a name the enum lacks leaves
        /// its flag false and that skill gets no bonus.
        /// </summary>
        private static bool iniciou;
        private static bool temElemental;
        private static bool temSangue;
        private static Skills.SkillType elemental;
        private static Skills.SkillType sangue;

        private static void Iniciar()
        {
            iniciou = true;
            temElemental = Enum.TryParse("ElementalMagic", out elemental);
            temSangue = Enum.TryParse("BloodMagic", out sangue);
        }

        private static void Postfix(object[] __args, ref float __result)
        {
            if (!EterInfinito.Ativo) return;
            // The skill type is checked before the cast so an unexpected argument cannot throw.
            if (__args == null || __args.Length == 0 || !(__args[0] is Skills.SkillType)) return;
            if (!iniciou) Iniciar();
            Skills.SkillType tipo = (Skills.SkillType)__args[0];
            // Example: level 20 with a bonus of 10 reads as 30 while the effect is active.
            if ((temElemental && tipo == elemental) || (temSangue && tipo == sangue))
                __result += AnelMagoPlugin.MagoBonusHabilidade.Value;
        }
    }
}
