// Stand-in for the game's own classes (global namespace, named as the plug-in names them):
// characters, player, AI, status effects, hits, skills, items, inventory and its grid, drops,
// prefab registries. The methods the plug-in patches are real methods, called by the stand-in
// game where the game would call them, and kept out of inlining so that Harmony's patches take.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    // FNV-1a: o mesmo texto dá sempre o mesmo número.
    public static int GetStableHashCode(this string texto)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in texto) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public static class Utils
{
    /// <summary>
    /// Only "(Clone)" is removed here, while the game's version cuts the name at the first space or
    /// parenthesis. So "Greydwarf (1)" keeps its suffix here.
    /// </summary>
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();
}

public class ZNetView : MonoBehaviour { }

public class TimedDestruction : MonoBehaviour
{
    public void Trigger(float segundos) => Destroy(gameObject, segundos);
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> prefabs = new();
    internal void Registrar(GameObject prefab) => prefabs[prefab.name] = prefab;
    public GameObject GetPrefab(string nome) => prefabs.TryGetValue(nome, out var p) ? p : null;
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public List<(string item, int quantidade)> m_resources = new();
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    public GameObject GetItemPrefab(string nome) => m_items.FirstOrDefault(i => i.name == nome);
    public StatusEffect GetStatusEffect(int hash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == hash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    private readonly List<StatusEffect> efeitos = new();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int origem = -1)
    {
        var atual = efeitos.FirstOrDefault(e => e.NameHash() == nameHash);
        if (atual != null)
        {
            if (resetTime) atual.m_time = 0f;
            return atual;
        }
        var modelo = ObjectDB.instance?.GetStatusEffect(nameHash);
        if (modelo == null) return null;
        var novo = modelo.Copia<StatusEffect>();
        novo.m_time = 0f;
        efeitos.Add(novo);
        return novo;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => efeitos.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => efeitos.Any(e => e.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => efeitos;

    // Um m_ttl de 0 não acaba nunca.
    internal void Atualizar(float dt)
    {
        foreach (var e in efeitos) e.m_time += dt;
        efeitos.RemoveAll(e => e.m_ttl > 0f && e.m_time >= e.m_ttl);
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_backstabBonus = 1f;
    private Character atacante;

    public void SetAttacker(Character c) => atacante = c;
    public Character GetAttacker() => atacante;

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning;

        public void Modify(float k)
        {
            m_blunt *= k; m_slash *= k; m_pierce *= k; m_fire *= k; m_frost *= k; m_lightning *= k;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Bows, ElementalMagic, BloodMagic, Unarmed }

    internal readonly Dictionary<SkillType, float> niveis = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => niveis.TryGetValue(skillType, out var n) ? n : 0f;
}

public class ItemDrop : MonoBehaviour
{
    public enum ItemType { Material, OneHandedWeapon, Bow, Misc }

    public ItemData m_itemData = new();

    internal override void Clonado() => m_itemData = m_itemData.Clone();

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
        public int m_value;
        public Sprite[] m_icons = new Sprite[0];
        public float m_backstabBonus = 1f;
        public Skills.SkillType m_skillType;
        public ItemType m_itemType;
        internal SharedData Copia() => (SharedData)MemberwiseClone();
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            c.m_shared = m_shared.Copia();
            return c;
        }
    }
}

public class Inventory
{
    public const int Largura = 8, Altura = 4;
    private readonly List<ItemDrop.ItemData> itens = new();

    public List<ItemDrop.ItemData> GetAllItems() => itens;
    public ItemDrop.ItemData GetItemAt(int x, int y) => itens.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Empilha no que já tem do mesmo prefab; o resto vai para as casas livres.
    internal void Adicionar(GameObject prefab, int quantidade)
    {
        var modelo = prefab.GetComponent<ItemDrop>().m_itemData;
        while (quantidade > 0)
        {
            var pilha = itens.FirstOrDefault(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize);
            if (pilha == null)
            {
                int casa = Enumerable.Range(0, Largura * Altura).First(c => GetItemAt(c % Largura, c / Largura) == null);
                pilha = modelo.Clone();
                pilha.m_stack = 0;
                pilha.m_dropPrefab = prefab;
                pilha.m_gridPos = new Vector2i(casa % Largura, casa / Largura);
                itens.Add(pilha);
            }
            int n = System.Math.Min(quantidade, pilha.m_shared.m_maxStackSize - pilha.m_stack);
            pilha.m_stack += n;
            quantidade -= n;
        }
    }

    internal int Contar(string prefab) => itens.Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    internal void Tirar(string prefab, int quantidade)
    {
        foreach (var i in itens.Where(i => i.m_dropPrefab.name == prefab).ToList())
        {
            int n = System.Math.Min(quantidade, i.m_stack);
            i.m_stack -= n;
            quantidade -= n;
            if (i.m_stack == 0) itens.Remove(i);
        }
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters, Boss }

    public Faction m_faction;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed, m_walkSpeed, m_runSpeed, m_crouchSpeed;
    public Animator m_animator;
    internal float vida = 100f;
    internal float danoChegou;
    private SEMan seman = new();

    internal override void Clonado()
    {
        seman = new SEMan();
        m_animator = GetComponent<Animator>();
    }

    public static List<Character> GetAllCharacters() =>
        GameObject.cena.SelectMany(g => g.GetComponentsInChildren<Character>()).ToList();

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => vida <= 0f;
    public float GetHealth() => vida;
    public void SetHealth(float v) => vida = Mathf.Clamp(v, 0f, m_health);
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => vida / m_health;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public SEMan GetSEMan() => seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        danoChegou = hit.m_damage.GetTotalDamage();
        SetHealth(vida - danoChegou);
        if (IsDead()) Morrer();
    }

    // Morreu: a lista de drops é gerada e os itens vão para o inventário do jogador.
    internal void Morrer()
    {
        vida = 0f;
        if (IsPlayer()) return;
        var drop = GetComponent<CharacterDrop>();
        var lista = drop != null ? drop.GenerateDropList() : new List<KeyValuePair<GameObject, int>>();
        Jogo.Escrever(Utils.GetPrefabName(gameObject) + " morreu; drops: "
            + (lista.Count == 0 ? "nenhum" : string.Join(", ", lista.Select(d => d.Key.name + " x" + d.Value))));
        foreach (var d in lista) Player.m_localPlayer?.GetInventory().Adicionar(d.Key, d.Value);
        Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
    private bool alertado;
    protected void SetAlerted(bool valor) => alertado = valor;
    public bool IsAlerted() => alertado;
    /// <summary>
    /// A tamed side is never an enemy here, whereas in the game tamed creatures still fight
    /// monsters.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction && !a.IsTamed() && !b.IsTamed();
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public GameObject m_targetStatic;

    // Um jogador em modo fantasma não é visto: a criatura perde o alvo.
    internal void Atualizar()
    {
        if (m_targetCreature is Player p && p.m_ghostMode) m_targetCreature = null;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();

    internal override void Clonado() => m_drops = new List<Drop>(m_drops);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var lista = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
            if (UnityEngine.Random.value < d.m_chance)
                lista.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        return lista;
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Clique direito num item: uma arma vai para a mão.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!item.IsWeapon())
        {
            Jogo.Escrever(item.m_shared.m_name + ": nada acontece");
            return;
        }
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        Jogo.Escrever(item.m_shared.m_name + " na mão");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_eitr = 50f;
    public bool m_ghostMode;
    public float m_attackDrawTime;
    internal bool puxando, atacando;
    private readonly Skills skills = new();

    public Skills GetSkills() => skills;
    public override bool IsPlayer() => true;
    public void SetGhostMode(bool valor) => m_ghostMode = valor;
    public bool InAttack() => atacando || puxando;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    public void Message(MessageHud.MessageType tipo, string texto, int amount = 0, Sprite icon = null) =>
        Jogo.Escrever((tipo == MessageHud.MessageType.Center ? "[Centro] " : "[Canto] ") + texto);

    // A carga do arco cresce com o tempo enquanto ele é puxado.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Update()
    {
        if (puxando) m_attackDrawTime += Time.deltaTime;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Chat
{
    public static Chat instance;
    /// <summary>
    /// Always false here, so the chat never holds the keyboard, whereas in the game it is true
    /// while the chat input has focus.
    /// </summary>
    public bool HasFocus() => false;
}

public class Console
{
    /// <summary>
    /// Fixed to false here, unlike the game, where this is true while the console is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Menu
{
    /// <summary>
    /// Fixed to false here, while the game's menu reports true while it is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_equiped;
    }

    public Inventory m_inventory;
    public List<Element> m_elements = new();

    // Uma casa por posição; a moldura de equipado aparece nos itens que o jogo equipou.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_elements.Count == 0)
        {
            for (int i = 0; i < Inventory.Largura * Inventory.Altura; i++)
            {
                var casa = new GameObject("casa");
                casa.transform.SetParent(transform);
                var moldura = new GameObject("equiped");
                moldura.transform.SetParent(casa.transform);
                m_elements.Add(new Element { m_pos = new Vector2i(i % Inventory.Largura, i / Inventory.Largura), m_go = casa, m_equiped = moldura.AddComponent<Image>() });
            }
        }
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_equiped.enabled = item != null && item.m_equipped;
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    internal bool aberto;
    public InventoryGrid m_playerGrid;

    public static bool IsVisible() => instance != null && instance.aberto;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Update() => m_playerGrid.UpdateGui(Player.m_localPlayer, null);
}
