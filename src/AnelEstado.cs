using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AnelMago
{
    /// <summary>
    /// Diz se um item eh um dos aneis deste mod e se esta equipado.
    /// Quem manda nisso eh o jogador (o que ele clica):
    ///  - "equipado" vai na memoria temporaria do item, que acompanha o item;
    ///  - guardar num bau ou largar no chao nao tem como mexer nisso.
    /// </summary>
    public static class AnelEstado
    {
        /// <summary>
        /// Key in the item's m_customData. Only the value "1" counts as worn; unequipping removes
        /// the key, so a missing key or any other value reads as not worn.
        /// </summary>
        const string Marca = "anel_equipado";

        /// <summary>
        /// A classe do anel (Mago, Guerreiro, ...), ou null se nao for um anel.
        /// Pelo prefab "Anel<Classe>"; nome da fabrica como plano B.
        /// </summary>
        public static string Classe(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return null;
            }

            var nome = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (nome != null)
            {
                // Spawned prefabs carry a "(Clone)" suffix. Stripping it lets "AnelMago(Clone)"
                // yield "Mago".
                nome = nome.Replace("(Clone)", "");
                // A prefab named exactly "Anel" would give an empty class, so it falls through to
                // the lookup by display name.
                if (nome.StartsWith("Anel") && nome.Length > 4)
                {
                    return nome.Substring(4);
                }
            }

            return AnelTextos.ClassePeloNome(item.m_shared.m_name);
        }

        public static bool EhAnel(ItemDrop.ItemData item)
        {
            return Classe(item) != null;
        }

        /// <summary>
        /// Se o item esta marcado como equipado.
        /// </summary>
        public static bool Equipado(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null
                && item.m_customData.TryGetValue(Marca, out var valor) && valor == "1";
        }

        static void Marcar(ItemDrop.ItemData item, bool valor)
        {
            if (valor)
            {
                item.m_customData[Marca] = "1";
            }
            else
            {
                item.m_customData.Remove(Marca);
            }
        }

        public static string ClasseEquipada(Player jogador)
        {
            foreach (var item in jogador.GetInventory().GetAllItems())
            {
                if (EhAnel(item) && Equipado(item))
                {
                    return Classe(item);
                }
            }
            return null;
        }

        /// <summary>
        /// Starts far in the past so the first equip of the session never waits. It is one static
        /// value for all rings, and only unequipping sets it.
        /// </summary>
        static float ultimaTroca = -9999f;

        /// <summary>
        /// Alterna o anel. So equipa se nao tem outro no corpo.
        /// </summary>
        public static void Alternar(Player jogador, ItemDrop.ItemData item)
        {
            // Runs first so that ClasseEquipada below sees at most one worn ring.
            LimparDuplicados(jogador);

            // Unequipping is always allowed and ignores the wait. It is what starts the wait.
            if (Equipado(item))
            {
                Marcar(item, false);
                ultimaTroca = Time.realtimeSinceStartup;
                jogador.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " desequipado", 0, null);
                Sons.Tocar(jogador, "Desequipar");
                return;
            }

            var atual = ClasseEquipada(jogador);
            if (atual != null)
            {
                jogador.Message(MessageHud.MessageType.Center, "Desequipe o " + AnelTextos.NomeDoAnel(atual) + " antes de equipar outro", 0, null);
                return;
            }

            // With a 10s wait, unequipping at t=100 and trying again at 103.2 gives 6.8, shown as
            // "Aguarde 7s".
            var espera = ultimaTroca + AnelMagoPlugin.EsperaDeTroca() - Time.realtimeSinceStartup;
            if (espera > 0f)
            {
                jogador.Message(MessageHud.MessageType.Center, "Aguarde " + Mathf.CeilToInt(espera) + "s para equipar um anel", 0, null);
                return;
            }

            Marcar(item, true);
            jogador.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " equipado", 0, null);
            Sons.Tocar(jogador, "Equipar");
        }

        /// <summary>
        /// Se tiver mais de um anel equipado, deixa so o primeiro.
        /// </summary>
        static void LimparDuplicados(Player jogador)
        {
            var visto = false;
            foreach (var item in jogador.GetInventory().GetAllItems())
            {
                if (!EhAnel(item) || !Equipado(item))
                {
                    continue;
                }
                if (!visto)
                {
                    visto = true;
                    continue;
                }
                Marcar(item, false);
            }
        }
    }

    /// <summary>
    /// Clique direito num anel: liga ou desliga.
    /// Patch generico: pega qualquer metodo Humanoid.UseItem (nome/assinatura variam por versao).
    /// </summary>
    [HarmonyPatch]
    public static class Humanoid_UseItem_Patch
    {
        public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(Humanoid))
                .Where(m => m.Name == "UseItem");
        }

        /// <summary>
        /// Returning false skips the game's own UseItem, so the game never acts on a ring.
        /// Arguments are scanned because signatures differ, and the first ring found wins.
        /// </summary>
        public static bool Prefix(Humanoid __instance, object[] __args)
        {
            // Other characters pass through untouched.
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            foreach (var arg in __args)
            {
                var item = arg as ItemDrop.ItemData;
                if (item == null || !AnelEstado.EhAnel(item))
                {
                    continue;
                }

                AnelEstado.Alternar(Player.m_localPlayer, item);
                return false;
            }

            return true;
        }
    }
}
