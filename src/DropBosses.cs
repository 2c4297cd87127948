using System;
using System.Collections.Generic;
using UnityEngine;

namespace AnelMago
{
    // Qual anel nasce na morte de cada boss.
    public static class AnelDrops
    {
        // posicao do boss na lista OrdemDosBosses, ou -1 se nao for boss
        public static int OrdemDoBoss(string nomeDoPrefab)
        {
            // Groups are separated by commas; names in one group, split by '|', share its
            // position. Matching is trimmed and case-insensitive, and the first group wins.
            string[] lista = (AnelMagoPlugin.DropBosses.Value ?? "").Split(',');
            for (int i = 0; i < lista.Length; i++)
            {
                foreach (string nome in lista[i].Split('|'))
                    if (string.Equals(nome.Trim(), nomeDoPrefab, StringComparison.OrdinalIgnoreCase))
                        return i;
            }
            return -1;
        }

        // 1o = base, cada seguinte soma mais (assim a ordem da lista vale)
        public static float Chance(int ordem)
        {
            // Position 0 gets the base and each later one adds the step, e.g. base 10 and step 5
            // give 25% at position 3; the result stays within 0..100.
            return Mathf.Clamp(
                AnelMagoPlugin.DropPrimeiroBoss.Value + AnelMagoPlugin.DropAumento.Value * ordem,
                0f, 100f);
        }

        // classe do anel de um mob normal, ou null se nao esta na lista
        public static string ClasseDoMob(string nomeDoPrefab)
        {
            foreach (string par in (AnelMagoPlugin.DropMobs.Value ?? "").Split(','))
            {
                // Entries look like prefab:class; anything without exactly one ':' is skipped, and
                // the first match wins.
                string[] partes = par.Split(':');
                if (partes.Length == 2 && string.Equals(partes[0].Trim(), nomeDoPrefab, StringComparison.OrdinalIgnoreCase))
                    return partes[1].Trim();
            }
            return null;
        }

        // um dos aneis de classe, escolhido ao acaso
        public static GameObject AnelAleatorio()
        {
            string[] classes = AnelItens.NomesDasClasses;
            // The int Range excludes its max, so each class is equally likely.
            return AnelDaClasse(classes[UnityEngine.Random.Range(0, classes.Length)]);
        }

        public static GameObject AnelDaClasse(string classe)
        {
            // Looked up in the scene first, then in the object database; null when neither has it.
            string nome = "Anel" + classe;
            GameObject prefab = null;
            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(nome);
            if (prefab == null && ObjectDB.instance != null)
                prefab = ObjectDB.instance.GetItemPrefab(nome);
            return prefab;
        }
    }

    // Sorteia o drop quando o boss morre: o vanilla monta a lista de drops na morte e
    // o postfix acrescenta ou nao o anel.
    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class CharacterDrop_Aneis_Patch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__instance == null || __result == null) return;
                string nome = Utils.GetPrefabName(__instance.gameObject);
                // mob normal: drop de raridade fixa (DropMobs na config), no lugar do drop de boss
                if (AnelMagoPlugin.DropMobsLigado.Value)
                {
                    string doMob = AnelDrops.ClasseDoMob(nome);
                    // A listed mob returns here whether or not it drops, so it never also rolls
                    // the boss chance.
                    if (doMob != null)
                    {
                        float chanceMob = Mathf.Clamp(AnelMagoPlugin.DropMobsChance.Value, 0f, 100f);
                        // A chance of 0 never drops, since the roll is at least 0.
                        if (UnityEngine.Random.Range(0f, 100f) >= chanceMob) return;
                        GameObject itemDoMob = AnelDrops.AnelDaClasse(doMob);
                        if (itemDoMob == null) { AnelMagoPlugin.Log.LogWarning("Drop: anel da classe '" + doMob + "' nao encontrado (confira MobsEAneis na config)"); return; }
                        __result.Add(new KeyValuePair<GameObject, int>(itemDoMob, 1));
                        AnelMagoPlugin.Log.LogInfo("Drop: " + nome + " dropou " + itemDoMob.name);
                        return;
                    }
                }
                if (!AnelMagoPlugin.DropLigado.Value) return;
                int ordem = AnelDrops.OrdemDoBoss(nome);
                if (ordem < 0) return;
                // A boss whose own drop list is empty gets no ring.
                if (__result.Count == 0) return;
                float chance = AnelDrops.Chance(ordem);
                float sorteio = UnityEngine.Random.Range(0f, 100f);
                bool dropou = sorteio < chance;
                AnelMagoPlugin.Log.LogInfo("Drop: " + nome + " morreu, chance de anel " + chance.ToString("0.#") + "%, sorteio " + sorteio.ToString("0.0") + (dropou ? " -> DROPOU" : " -> nao dropou"));
                if (!dropou) return;
                GameObject item = AnelDrops.AnelAleatorio();
                if (item == null) { AnelMagoPlugin.Log.LogWarning("Drop: item do anel nao encontrado"); return; }
                __result.Add(new KeyValuePair<GameObject, int>(item, 1));
                AnelMagoPlugin.Log.LogInfo("Drop: " + nome + " dropou " + item.name);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the drop list the game built still goes
                // through.
                AnelMagoPlugin.Log.LogWarning("Drop: erro ao sortear o anel: " + ex.Message);
            }
        }
    }
}
