using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AnelMago
{
    /// <summary>
    /// Olhada rapida no inventario (o Tab): o anel equipado fica com uma moldura.
    /// So o jogador ve; aos outros aparece normal.
    ///
    /// Como o jogo desenha os icones (fato):
    ///  - cada icone eh um "elemento" da grade (InventoryGrid), num objeto cheio de tralha;
    ///  - ele tem no de verdade: "m_pos", "m_equiped" (a moldura, tem o item "equiped") e "m_go";
    ///  - mudou o equipado? a grade eh refeita (o patch do UpdateGui reflete a mudanca);
    ///  - a grade que aparece eh so uma (a do jogador, no InventoryGui).
    ///
    /// Leitura AO VIVO do que o item diz, nao do que estava na hora de abrir o Tab
    /// (se nao acompanhasse ao vivo, o anel novo nao ganharia moldura).
    /// Se algum campo nao existir, desliga a moldura e avisa no log; nao quebra o jogo.
    /// </summary>
    public static class Moldura
    {
        /// <summary>
        /// Reflection results are cached once per session and reused on every call.
        /// </summary>
        static FieldInfo campoInv, campoEls;
        static bool descobriuGrade;
        static FieldInfo campoPos, campoEquipado, campoObjeto;
        static bool descobriuSlot;
        /// <summary>
        /// Once desistiu is set, the frame is never applied again for the rest of the session.
        /// disseAnel keeps the success log to a single line.
        /// </summary>
        static bool desistiu, disseAnel;

        static string ListarCampos(IEnumerable<FieldInfo> campos)
        {
            return string.Join(", ", campos.Select(f => f.FieldType.Name + " " + f.Name).ToArray());
        }

        /// <summary>
        /// Campo pelo nome (dentro da propria classe); no de cada versao varia.
        /// </summary>
        static FieldInfo Campo(List<FieldInfo> campos, string nome)
        {
            return campos.FirstOrDefault(f => f.Name == nome);
        }

        static void DescobrirGrade() // descobre uma vez, na primeira vez que puder
        {
            descobriuGrade = true;
            var campos = AccessTools.GetDeclaredFields(typeof(InventoryGrid));
            // Falls back to matching by field type when the field name differs.
            campoInv = Campo(campos, "m_inventory")
                ?? campos.FirstOrDefault(f => f.FieldType == typeof(Inventory));
            campoEls = Campo(campos, "m_elements")
                ?? campos.FirstOrDefault(f => f.FieldType.IsGenericType && f.FieldType.GetGenericArguments()[0].Name.Contains("Element"));
            if (campoInv == null || campoEls == null)
            {
                desistiu = true;
                AnelMagoPlugin.Log.LogWarning("Moldura: campos da grade nao encontrados (sem moldura de equipado). Campos de InventoryGrid: "
                    + ListarCampos(campos));
            }
        }

        static void DescobrirSlot(System.Type tipo) // descobre uma vez: campos do slot
        {
            descobriuSlot = true;
            var campos = AccessTools.GetDeclaredFields(tipo);
            campoPos = Campo(campos, "m_pos") ?? campos.FirstOrDefault(f => f.FieldType == typeof(Vector2i));
            campoEquipado = Campo(campos, "m_equiped") ?? campos.FirstOrDefault(f => f.Name.ToLower().Contains("equip"));
            campoObjeto = Campo(campos, "m_go") ?? campos.FirstOrDefault(f => f.FieldType == typeof(GameObject));
            AnelMagoPlugin.Log.LogInfo("Moldura: slot " + tipo.Name + ": posicao="
                + (campoPos != null ? campoPos.Name : "(nenhum)") + ", moldura="
                + (campoEquipado != null ? campoEquipado.Name : "(nenhum)") + ", objeto="
                + (campoObjeto != null ? campoObjeto.Name : "(nenhum)"));
            // A position is required, plus at least one way to reach the frame object.
            if (campoPos == null || (campoEquipado == null && campoObjeto == null))
            {
                desistiu = true;
                AnelMagoPlugin.Log.LogWarning("Moldura: campos do slot nao encontrados (sem moldura de equipado). Campos do slot: " + ListarCampos(campos));
            }
        }

        /// <summary>
        /// Returns false when no frame object can be reached, and the caller then gives up for
        /// good. The field may hold a Component, a Behaviour or a GameObject; otherwise the child
        /// "equiped" under the slot object is used.
        /// </summary>
        static bool Definir(object el, bool ligar)
        {
            GameObject quadro = null;
            Behaviour comp = null;
            if (campoEquipado != null)
            {
                var valor = campoEquipado.GetValue(el);
                comp = valor as Behaviour;
                var c = valor as Component;
                quadro = c != null ? c.gameObject : valor as GameObject;
            }
            if (quadro == null && campoObjeto != null)
            {
                var go = campoObjeto.GetValue(el) as GameObject;
                if (go != null)
                {
                    var moldura = go.transform.Find("equiped");
                    if (moldura != null)
                    {
                        quadro = moldura.gameObject;
                    }
                }
            }
            if (quadro == null)
            {
                return false;
            }
            if (comp == null)
            {
                comp = quadro.GetComponent<Behaviour>();
            }
            // The GameObject is only ever activated here. Hiding the frame relies on disabling the
            // Behaviour, so without one, ligar=false changes nothing.
            if (ligar && !quadro.activeSelf)
            {
                quadro.SetActive(true);
            }
            // Comparing before writing keeps the per-frame pass from reassigning enabled on every
            // call.
            if (comp != null && comp.enabled != ligar)
            {
                comp.enabled = ligar;
            }
            return true;
        }

        public static void Aplicar(InventoryGrid grade)
        {
            if (grade == null || desistiu)
            {
                return;
            }
            try
            {
                if (!descobriuGrade)
                {
                    DescobrirGrade();
                }
                if (desistiu)
                {
                    return;
                }

                var jogador = Player.m_localPlayer;
                if (jogador == null)
                {
                    return;
                }
                // Read on every call, so the marks stay live rather than reflecting the moment the
                // grid opened.
                var inv = campoInv.GetValue(grade) as Inventory;
                var elementos = campoEls.GetValue(grade) as System.Collections.IEnumerable;
                if (inv == null || elementos == null)
                {
                    return;
                }
                if (inv != jogador.GetInventory()) // so a grade do jogador; a de caixa/bau nao
                {
                    return;
                }

                foreach (var el in elementos)
                {
                    if (el == null)
                    {
                        continue;
                    }
                    // The slot layout is taken from the first non-null element and assumed for all
                    // of them.
                    if (!descobriuSlot)
                    {
                        DescobrirSlot(el.GetType());
                    }
                    if (desistiu)
                    {
                        return;
                    }
                    // Unboxing cast: if the position field is not a Vector2i it throws, the catch
                    // below runs, and the frame is switched off.
                    var pos = (Vector2i)campoPos.GetValue(el);
                    var item = inv.GetItemAt(pos.x, pos.y);
                    // Only ring slots are touched; the game's own frame on other equipped items is
                    // left alone.
                    if (item == null || !AnelEstado.EhAnel(item))
                    {
                        continue;
                    }
                    var ligar = AnelEstado.Equipado(item);
                    if (!Definir(el, ligar))
                    {
                        desistiu = true;
                        AnelMagoPlugin.Log.LogWarning("Moldura: objeto da moldura nao encontrado no slot (sem moldura de equipado)");
                        return;
                    }
                    if (!disseAnel)
                    {
                        disseAnel = true;
                        AnelMagoPlugin.Log.LogInfo("Moldura: funcionando (anel encontrado no inventario)");
                    }
                }
            }
            catch (System.Exception e)
            {
                desistiu = true;
                AnelMagoPlugin.Log.LogWarning("Moldura: erro, moldura desligada: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class InventoryGrid_UpdateGui_Patch
    {
        static void Postfix(InventoryGrid __instance)
        {
            Moldura.Aplicar(__instance);
        }
    }

    /// <summary>
    /// A grade dos itens pode nao ser refeita a cada frame (dependendo da versao);
    /// esta varredura confirma enquanto o inventario esta aberto. Barato.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class InventoryGui_Update_Patch
    {
        /// <summary>
        /// Looked up once at type init. If the field is missing, Aplicar receives null and returns.
        /// </summary>
        static readonly FieldInfo campoJogador = AccessTools.GetDeclaredFields(typeof(InventoryGui))
            .FirstOrDefault(f => f.Name == "m_playerGrid");

        static void Postfix(InventoryGui __instance)
        {
            // Keeps the per-frame cost to the time the inventory is open.
            if (!InventoryGui.IsVisible())
            {
                return;
            }
            Moldura.Aplicar(campoJogador == null ? null : campoJogador.GetValue(__instance) as InventoryGrid);
        }
    }
}
