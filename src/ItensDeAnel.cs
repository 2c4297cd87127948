/*
 * Builds one ring item for each class by cloning the CrownJewel prefab once Jotunn reports the
 * vanilla prefabs as available. Registrar must be called at startup, since it only subscribes
 * Criar to that event. For each class, Criar optionally adds a forge recipe, rewrites the shared
 * item data, draws a tinted icon, optionally swaps the model, registers the class effect with that
 * icon, and then adds the item. An error in one class is logged and does not stop the other
 * classes.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AnelMago
{
    /// <summary>
    /// Itens de anel: um por classe, feitos a partir do CrownJewel,
    /// com nome, descricao, icone colorido e (se ligado) receita na forja e modelo proprio.
    /// </summary>
    public static class AnelItens
    {
        /// <summary>
        /// These four arrays are parallel: index i in each describes the same class. Adding a class
        /// means appending to every array. The prefab name becomes "Anel" plus the class, which
        /// AnelEstado.Classe later cuts back to the class.
        /// </summary>
        static readonly string[] Classes = { "Mago", "Guerreiro", "Assassino", "Arqueiro", "Tank" };
        static readonly Color[] Cores =
        {
            new Color(0.30f, 0.62f, 1.00f), // azul
            new Color(0.95f, 0.18f, 0.14f), // vermelho
            new Color(0.66f, 0.30f, 0.95f), // roxo
            new Color(0.30f, 0.85f, 0.32f), // verde
            new Color(1.00f, 0.62f, 0.12f), // laranja
        };
        static readonly string[] MaterialDaClasse = { "GreydwarfEye", "BoneFragments", "LeatherScraps", "Feathers", "Stone" };
        /// <summary>
        /// Example: index 4, Tank, costs 2 Bronze, 1 Ruby and 20 Stone at the forge.
        /// </summary>
        static readonly int[] QuantidadeDaClasse = { 10, 10, 10, 10, 20 };

        public static string[] NomesDasClasses
        {
            get { return Classes; }
        }

        public static Color Cor(string classe)
        {
            // An unknown or null class gives index -1 and so white. "Arqueiro" gives index 3,
            // which is green.
            var indice = System.Array.IndexOf(Classes, classe);
            return indice < 0 ? Color.white : Cores[indice];
        }

        public static void Registrar()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Criar;
        }

        static void Criar()
        {
            // Criar unsubscribes before building, so a later firing of the event cannot create the
            // items a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Criar;
            for (var i = 0; i < Classes.Length; i++)
            {
                try
                {
                    // receita na forja, se ligada
                    CustomItem item;
                    // The Receitas setting is read only here, when the items are built.
                    if (AnelMagoPlugin.Receitas.Value)
                    {
                        var config = new ItemConfig
                        {
                            Name = AnelTextos.NomeDoAnel(Classes[i]),
                            Description = AnelTextos.Descricao(Classes[i]),
                            CraftingStation = CraftingStations.Forge,
                            Requirements = new[]
                            {
                                new RequirementConfig { Item = "Bronze", Amount = 2 },
                                new RequirementConfig { Item = "Ruby", Amount = 1 },
                                new RequirementConfig { Item = MaterialDaClasse[i], Amount = QuantidadeDaClasse[i] },
                            },
                        };
                        item = new CustomItem("Anel" + Classes[i], "CrownJewel", config);
                    }
                    else
                    {
                        item = new CustomItem("Anel" + Classes[i], "CrownJewel");
                    }
                    // visual: nome, descricao, peso e icone
                    var shared = item.ItemDrop.m_itemData.m_shared;
                    shared.m_name = AnelTextos.NomeDoAnel(Classes[i]);
                    shared.m_description = AnelTextos.Descricao(Classes[i]);
                    // A stack size of 1 keeps each ring in its own slot. This lets the equipped
                    // mark in its custom data belong to a single ring.
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 0.5f;
                    shared.m_value = 0;
                    var icone = AnelDesenho.CriarIcone(Cores[i]);
                    if (icone != null)
                    {
                        shared.m_icons = new[] { icone };
                    }
                    if (AnelMagoPlugin.ModeloDeAnel.Value)
                    {
                        // modelo do anel no proprio prefab
                        AnelDesenho.TrocarModelo(item.ItemPrefab, Cores[i]);
                    }
                    // sem icone proprio: o efeito usa o icone do item base
                    if (icone == null && shared.m_icons != null && shared.m_icons.Length > 0)
                    {
                        // If no tinted icon could be drawn, the effect falls back to the
                        // CrownJewel's first icon.
                        icone = shared.m_icons[0];
                    }
                    AnelEfeitos.Registrar(Classes[i], icone);
                    ItemManager.Instance.AddItem(item);
                    AnelMagoPlugin.Log.LogInfo("Item Anel" + Classes[i] + " criado");
                }
                catch (System.Exception e)
                {
                    // Only this class is skipped; the loop goes on with the next one.
                    AnelMagoPlugin.Log.LogError("Falha ao criar Anel" + Classes[i] + ": " + e.Message);
                }
            }
        }
    }
}
