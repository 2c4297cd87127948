// Stand-in for BepInEx (the plug-in loader: plug-in base class and attributes, config file, log)
// and for Jotunn (the modding library: custom items, status effects, prefab events). Harmony is
// the real package, brought in by this project as BepInEx brings it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string nome, string versao) { GUID = guid; Name = nome; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string nome;
        public ManualLogSource(string nome) { this.nome = nome; }
        public void LogInfo(object texto) => Jogo.Escrever("[Info   : " + nome + "] " + texto);
        public void LogWarning(object texto) => Jogo.Escrever("[Warning: " + nome + "] " + texto);
        public void LogError(object texto) => Jogo.Escrever("[Error  : " + nome + "] " + texto);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither raises SettingChanged nor rewrites the file, and BepInEx does
        /// both by default.
        /// </summary>
        public T Value { get; set; }
    }

    // Lê o arquivo .cfg ao abrir; cada Bind usa o valor do arquivo, se houver, e regrava o arquivo inteiro.
    public class ConfigFile
    {
        private readonly string caminho;
        private readonly Dictionary<(string, string), string> lidos = new();
        private readonly List<(string secao, string chave, string descricao, string padrao, Func<string> valor)> entradas = new();

        public ConfigFile(string caminho)
        {
            this.caminho = caminho;
            if (!File.Exists(caminho)) return;
            string secao = "";
            foreach (var linha in File.ReadAllLines(caminho).Select(l => l.Trim()))
            {
                if (linha.StartsWith("[") && linha.EndsWith("]")) secao = linha[1..^1];
                else if (!linha.StartsWith("#") && linha.Contains('='))
                {
                    int i = linha.IndexOf('=');
                    lidos[(secao, linha[..i].Trim())] = linha[(i + 1)..].Trim();
                }
            }
        }

        private static string Texto(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes the key twice,
        /// whereas BepInEx returns the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao)
        {
            var entrada = new ConfigEntry<T> { Value = padrao };
            if (lidos.TryGetValue((secao, chave), out var texto))
            {
                try
                {
                    entrada.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), texto, true)
                        : (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) { Jogo.Escrever("[Warning:   BepInEx] valor inválido em " + secao + "." + chave + ": " + texto); }
            }
            entradas.Add((secao, chave, descricao, Texto(padrao), () => Texto(entrada.Value)));
            Salvar();
            return entrada;
        }

        private void Salvar()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            using var saida = new StreamWriter(caminho);
            foreach (var grupo in entradas.GroupBy(e => e.secao))
            {
                saida.WriteLine("[" + grupo.Key + "]");
                saida.WriteLine();
                foreach (var e in grupo)
                {
                    saida.WriteLine("## " + e.descricao);
                    saida.WriteLine("# Default value: " + e.padrao);
                    saida.WriteLine(e.chave + " = " + e.valor());
                    saida.WriteLine();
                }
            }
        }
    }
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
    }

    public static class CraftingStations
    {
        public const string Forge = "forja";
    }
}

namespace Jotunn.Entities
{
    // Um item novo: cópia do prefab base com outro nome, e a receita se houver.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal readonly ItemConfig receita;

        public CustomItem(string nome, string basePrefab) : this(nome, basePrefab, null) { }

        public CustomItem(string nome, string basePrefab, ItemConfig config)
        {
            var original = Managers.PrefabManager.Instance.GetPrefab(basePrefab)
                ?? throw new ArgumentException("prefab base não existe: " + basePrefab);
            ItemPrefab = GameObject.Clonar(original, null);
            ItemPrefab.name = nome;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            receita = config;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored here, while Jotunn uses it to replace mock references in the
        /// effect with the real prefabs.
        /// </summary>
        public CustomStatusEffect(StatusEffect efeito, bool fixReference) { StatusEffect = efeito; }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>
        /// The item and its recipe go straight into the current ObjectDB and the method always
        /// returns true. Jotunn keeps the item and adds it whenever an ObjectDB loads, and it
        /// refuses an item it already holds.
        /// </summary>
        public bool AddItem(Entities.CustomItem item)
        {
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.Registrar(item.ItemPrefab);
            var config = item.receita;
            if (config != null)
            {
                ObjectDB.instance.m_recipes.Add(new Recipe
                {
                    m_item = item.ItemDrop,
                    m_craftingStation = config.CraftingStation,
                    m_resources = config.Requirements.Select(r => (r.Item, r.Amount)).ToList(),
                });
            }
            return true;
        }

        public bool AddStatusEffect(Entities.CustomStatusEffect efeito)
        {
            ObjectDB.instance.m_StatusEffects.Add(efeito.StatusEffect);
            return true;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void AvisarPrefabs() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string nome) => ZNetScene.instance?.GetPrefab(nome);
    }
}
