// Stand-in for the game itself: loads the plug-ins as BepInEx does, builds a small world (flat
// ground, the game's prefabs, the local player), runs frames at 20 to a second of game time and
// takes the player's actions as typed commands, one a line, printing what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

public static class Jogo
{
    public const float Quadro = 0.05f;
    private static StringBuilder capturado;
    private static long quadros;
    private static readonly HashSet<string> efeitos = new();
    private static Shader lit, particula;

    public static void Escrever(string texto)
    {
        System.Console.WriteLine(texto);
        capturado?.AppendLine(texto);
    }

    private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public static int Main(string[] args)
    {
        Carregar(args.Select(a => Assembly.LoadFrom(Path.GetFullPath(a))).ToArray());
        string linha;
        while ((linha = System.Console.ReadLine()) != null && linha.Trim() != "sair")
        {
            if (linha.Trim().Length == 0) continue;
            if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + linha);
            Executar(linha);
        }
        return 0;
    }

    // Como o BepInEx: acha o plug-in, confere as dependências, cria num GameObject e roda o Awake.
    public static void Carregar(params Assembly[] plugins)
    {
        var carregados = new HashSet<string> { Jotunn.Main.ModGuid };
        // Plug-ins are taken in the order their types come back, so a dependency that loads later
        // in that order counts as missing. BepInEx first sorts plug-ins by their dependencies.
        foreach (var tipo in plugins.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
        {
            var info = tipo.GetCustomAttribute<BepInPlugin>();
            if (info == null) continue;
            // Every dependency is treated as hard here. BepInEx also has soft dependencies, which
            // do not stop a plug-in from loading when they are absent.
            var faltam = tipo.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !carregados.Contains(g)).ToList();
            if (faltam.Count > 0)
            {
                Escrever("[Error  :   BepInEx] " + info.Name + " precisa de " + string.Join(", ", faltam));
                continue;
            }
            var plugin = new GameObject(info.GUID).AddComponent(tipo);
            tipo.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            carregados.Add(info.GUID);
        }
        CriarMundo();
    }

    private static void CriarMundo()
    {
        Chat.instance = new Chat();
        Caixa("chao", 2, Vector3.zero, new Vector3(0, -0.5f, 0), new Vector3(4000, 1, 4000));
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();

        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        lit = new Shader("Custom/Lit", "_Color", "_MainTex", "_BumpMap", "_EmissionColor");
        particula = new Shader("Particles/Standard Unlit", "_Color", "_TintColor", "_EmissionColor");

        var joia = Item("CrownJewel", "Joia da coroa", ItemDrop.ItemType.Misc, 1);
        var modelo = new GameObject("modelo");
        modelo.transform.SetParent(joia.transform);
        var malha = new Mesh { name = "joia" };
        malha.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(i % 2 * 0.3f - 0.15f, i / 2 % 2 * 0.2f - 0.1f, i / 4 * 0.3f - 0.15f)).ToArray();
        malha.RecalculateBounds();
        modelo.AddComponent<MeshFilter>().sharedMesh = malha;
        modelo.AddComponent<MeshRenderer>().sharedMaterial = new Material(lit) { name = "joia", color = new Color(0.9f, 0.8f, 0.2f) };
        Item("Bow", "Arco", ItemDrop.ItemType.Bow, 1, Skills.SkillType.Bows);
        Item("KnifeFlint", "Faca de sílex", ItemDrop.ItemType.OneHandedWeapon, 1, Skills.SkillType.Knives, 3f);
        foreach (var m in new[] { "Bronze", "Ruby", "GreydwarfEye", "BoneFragments", "LeatherScraps", "Feathers", "Stone" })
            Item(m, m, ItemDrop.ItemType.Material, 50);

        foreach (var b in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" })
            Criatura(b, 500f, Character.Faction.Boss, "Ruby", 1f);
        foreach (var m in new[] { "Ghost", "StoneGolem", "GoblinBrute", "Charred_Archer", "Charred_Mage" })
            Criatura(m, 100f, Character.Faction.Monsters, "BoneFragments", 0.5f);
        Criatura("Greydwarf", 40f, Character.Faction.Monsters, "GreydwarfEye", 1f);
        Criatura("Wolf", 80f, Character.Faction.Monsters, null, 0f).GetComponent<Character>().m_tamed = true;

        foreach (var s in new[] { "sfx_gui_craftitem_end", "sfx_gui_moveitem", "sfx_Potion_stamina_Start", "sfx_stafffrostorbs_cast",
            "sfx_weapons_lightning_enable", "sfx_staff_lightning_charge", "sfx_dodge", "sfx_fenring_jump_start", "sfx_demister_start",
            "sfx_staffspiritcaller_cast", "sfx_dverger_vo_attack", "sfx_goblinbrute_shout", "sfx_asksvin_alert",
            "sfx_fader_charredsummon_roar", "sfx_trollfire_roar" })
            efeitos.Add(Prefab(s).name);
        foreach (var v in new[] { "vfx_Potion_eitr_minor", "vfx_BloodHit", "fx_perfectdodge", "vfx_perfectblock", "vfx_ghost_death",
            "vfx_wraith_death", "fx_backstab", "fx_guardstone_activate", "vfx_blocked", "fx_Adrenaline1", "vfx_Potion_health_medium" })
            Visual(v);

        Jotunn.Managers.PrefabManager.AvisarPrefabs();
        CriarJogador();
    }

    private static GameObject Prefab(string nome)
    {
        var go = new GameObject(nome).ComoPrefab();
        ZNetScene.instance.Registrar(go);
        return go;
    }

    private static GameObject Item(string nome, string nomeVisivel, ItemDrop.ItemType tipo, int pilha, Skills.SkillType habilidade = Skills.SkillType.None, float furtivo = 1f)
    {
        var go = Prefab(nome);
        var s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = nomeVisivel;
        s.m_itemType = tipo;
        s.m_maxStackSize = pilha;
        s.m_skillType = habilidade;
        s.m_backstabBonus = furtivo;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    private static GameObject Criatura(string nome, float vida, Character.Faction faccao, string drop, float chance)
    {
        var go = Prefab(nome);
        var c = go.AddComponent<Humanoid>();
        c.m_health = c.vida = vida;
        c.m_faction = faccao;
        c.m_speed = c.m_runSpeed = 6f;
        c.m_walkSpeed = c.m_crouchSpeed = 2f;
        c.m_animator = go.AddComponent<Animator>();
        go.AddComponent<MonsterAI>();
        var cd = go.AddComponent<CharacterDrop>();
        if (drop != null) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(drop), m_chance = chance });
        return go;
    }

    private static void Visual(string nome)
    {
        var go = Prefab(nome);
        efeitos.Add(nome);
        go.AddComponent<ZNetView>();
        var ps = go.AddComponent<ParticleSystem>();
        var principal = ps.main;
        principal.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.4f, 0.2f));
        var gradiente = new Gradient();
        gradiente.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.6f, 0.2f), 0f), new GradientColorKey(new Color(0.7f, 0.2f, 0.1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        var vida = ps.colorOverLifetime;
        vida.enabled = true;
        vida.color = new ParticleSystem.MinMaxGradient(gradiente);
        var material = new Material(particula) { name = nome };
        material.SetColor("_TintColor", new Color(1f, 0.5f, 0.25f));
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        go.AddComponent<Light>().color = new Color(1f, 0.6f, 0.3f);
    }

    private static void CriarJogador()
    {
        var go = new GameObject("Player") { layer = 4 };
        var p = go.AddComponent<Player>();
        p.m_faction = Character.Faction.Players;
        p.m_speed = p.m_runSpeed = 7f;
        p.m_walkSpeed = 1.6f;
        p.m_crouchSpeed = 2f;
        p.m_animator = go.AddComponent<Animator>();
        go.AddComponent<Rigidbody>();
        foreach (var s in new[] { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Bows, Skills.SkillType.Knives })
            p.GetSkills().niveis[s] = 10f;
        foreach (var (nome, tipo) in new[] { ("corpo", typeof(SkinnedMeshRenderer)), ("cinto", typeof(MeshRenderer)) })
        {
            var parte = new GameObject(nome);
            parte.transform.SetParent(go.transform);
            ((Renderer)parte.AddComponent(tipo)).sharedMaterial = new Material(lit) { name = nome, color = new Color(0.8f, 0.6f, 0.5f) };
        }
        Player.m_localPlayer = p;

        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        var grade = new GameObject("PlayerGrid");
        grade.transform.SetParent(gui.transform);
        gui.m_playerGrid = grade.AddComponent<InventoryGrid>();
        gui.m_playerGrid.m_inventory = p.GetInventory();
        InventoryGui.instance = gui;
    }

    // Um quadro do jogo.
    public static void RodarQuadro()
    {
        // Contado em quadros, para a soma não acumular erro.
        quadros++;
        // Every frame lasts exactly 0.05 s here, whereas Unity's deltaTime follows the real length
        // of each frame.
        Time.deltaTime = Quadro;
        // realtimeSinceStartup is tied to game time here, while in Unity it counts real seconds
        // regardless of time scale.
        Time.time = Time.realtimeSinceStartup = (float)(quadros / 20.0);
        Player.m_localPlayer?.Update();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Update();
        foreach (var c in Character.GetAllCharacters())
        {
            c.GetSEMan().Atualizar(Quadro);
            c.GetComponent<MonsterAI>()?.Atualizar();
        }
        UnityEngine.Object.DestruirAgendados();
    }

    public static void Esperar(float segundos)
    {
        for (int i = (int)MathF.Round(segundos / Quadro); i > 0; i--) RodarQuadro();
    }

    // Roda um comando e devolve tudo o que foi escrito durante ele.
    public static string Executar(string linha)
    {
        capturado = new StringBuilder();
        try
        {
            Comando(linha.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        catch (Exception e)
        {
            Escrever("erro: " + e.Message);
        }
        var texto = capturado.ToString();
        capturado = null;
        return texto;
    }

    // Um sólido da cena (chão, parede, teto): uma caixa na camada dada.
    private static GameObject Caixa(string nome, int camada, Vector3 posicao, Vector3 centro, Vector3 tamanho)
    {
        var go = new GameObject(nome) { layer = camada };
        go.transform.position = posicao;
        var caixa = go.AddComponent<BoxCollider>();
        caixa.center = centro;
        caixa.size = tamanho;
        return go;
    }

    private static float Numero(string[] a, int i, float padrao) => a.Length > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : padrao;

    private static Character MaisPerto(string nome) =>
        Character.GetAllCharacters()
            .Where(c => !c.IsPlayer() && !c.IsDead() && (nome == null ? !c.IsTamed() : Utils.GetPrefabName(c.gameObject) == nome))
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position))
            .FirstOrDefault() ?? throw new ArgumentException("nenhuma criatura " + nome);

    private static void Comando(string[] a)
    {
        var p = Player.m_localPlayer;
        var inv = p.GetInventory();
        switch (a[0])
        {
            case "criar":
            {
                var prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new ArgumentException("prefab não existe: " + a[1]);
                if (prefab.GetComponent<ItemDrop>() != null)
                {
                    int n = (int)Numero(a, 2, 1);
                    inv.Adicionar(prefab, n);
                    Escrever(a[1] + " x" + n + " no inventário");
                }
                else
                {
                    float d = Numero(a, 2, 3f);
                    UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * d, Quaternion.identity);
                    Escrever(a[1] + " criado a " + N(d) + " m");
                }
                break;
            }
            case "usar":
                p.UseItem(inv, inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == a[1])
                    ?? throw new ArgumentException("não está no inventário: " + a[1]), true);
                break;
            case "tecla":
                Input.apertada = Enum.Parse<KeyCode>(a[1], true);
                RodarQuadro();
                Input.apertada = KeyCode.None;
                break;
            case "esperar":
                Esperar(Numero(a, 1, 1f));
                Escrever("t = " + N(Time.time) + " s");
                break;
            case "olhar":
                p.transform.rotation = Camera.main.transform.rotation = Quaternion.Euler(0f, Numero(a, 1, 0f), 0f);
                Escrever("olhando para " + Camera.main.transform.forward);
                break;
            case "parede":
            {
                float d = Numero(a, 1, 5f);
                var frente = Camera.main.transform.forward;
                frente.y = 0f;
                var parede = Caixa("parede", 3, p.transform.position + frente.normalized * (d + 0.25f), new Vector3(0f, 2f, 0f), new Vector3(10f, 4f, 0.5f));
                parede.transform.rotation = Camera.main.transform.rotation;
                Escrever("parede a " + N(d) + " m");
                break;
            }
            case "teto":
            {
                float h = Numero(a, 1, 3f);
                Caixa("teto", 3, p.transform.position + Vector3.up * h, new Vector3(0f, 0.25f, 0f), new Vector3(60f, 0.5f, 60f));
                Escrever("teto a " + N(h) + " m");
                break;
            }
            case "atacar":
            {
                var alvo = MaisPerto(a[1]);
                var arma = p.GetCurrentWeapon();
                var hit = new HitData
                {
                    m_skill = a.Length > 3 ? Enum.Parse<Skills.SkillType>(a[3]) : arma?.m_shared.m_skillType ?? Skills.SkillType.Unarmed,
                    m_backstabBonus = arma?.m_shared.m_backstabBonus ?? 1f,
                };
                hit.m_damage.m_slash = Numero(a, 2, 10f);
                hit.SetAttacker(p);
                p.atacando = true;
                RodarQuadro();
                alvo.danoChegou = 0f;
                alvo.Damage(hit);
                RodarQuadro();
                p.atacando = false;
                Escrever(a[1] + ": dano " + N(alvo.danoChegou) + ", vida " + N(alvo.GetHealth()));
                break;
            }
            case "apanhar":
            {
                var atacante = MaisPerto(null);
                var ai = atacante.GetComponent<MonsterAI>();
                if (ai != null) ai.m_targetCreature = p;
                var hit = new HitData();
                hit.m_damage.m_slash = Numero(a, 1, 10f);
                hit.SetAttacker(atacante);
                p.danoChegou = 0f;
                p.Damage(hit);
                Escrever(Utils.GetPrefabName(atacante.gameObject) + " bateu: dano " + N(p.danoChegou) + ", vida " + N(p.GetHealth()));
                break;
            }
            case "magia":
            {
                float custo = Numero(a, 1, 10f);
                if (p.HaveEitr(custo)) p.UseEitr(custo);
                else Escrever("éter insuficiente");
                Escrever("éter " + N(p.m_eitr));
                break;
            }
            case "puxar":
            {
                if (p.GetCurrentWeapon() == null) throw new ArgumentException("nada na mão");
                p.puxando = true;
                Esperar(Numero(a, 1, 1f));
                Escrever("carga " + N(p.m_attackDrawTime) + " s, animador " + N(p.m_animator.speed));
                p.puxando = false;
                p.m_attackDrawTime = 0f;
                break;
            }
            case "inventario":
                InventoryGui.instance.aberto = true;
                RodarQuadro();
                foreach (var item in inv.GetAllItems())
                {
                    var casa = InventoryGui.instance.m_playerGrid.m_elements.First(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y);
                    bool moldura = casa.m_equiped.enabled && casa.m_equiped.gameObject.activeInHierarchy;
                    Escrever("(" + item.m_gridPos.x + "," + item.m_gridPos.y + ") " + item.m_shared.m_name + " x" + item.m_stack + (moldura ? " [equipado]" : ""));
                }
                InventoryGui.instance.aberto = false;
                break;
            case "fabricar":
            {
                var receita = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == a[1]) ?? throw new ArgumentException("sem receita: " + a[1]);
                var faltam = receita.m_resources.Where(r => inv.Contar(r.item) < r.quantidade).Select(r => r.item + " x" + r.quantidade).ToList();
                if (faltam.Count > 0) throw new ArgumentException("faltam " + string.Join(", ", faltam));
                foreach (var r in receita.m_resources) inv.Tirar(r.item, r.quantidade);
                inv.Adicionar(receita.m_item.gameObject, 1);
                Escrever(a[1] + " fabricado na " + receita.m_craftingStation);
                break;
            }
            case "matar":
                MaisPerto(a[1]).Morrer();
                break;
            case "estado":
                Estado(p);
                break;
            default:
                throw new ArgumentException("comando desconhecido: " + a[0]);
        }
    }

    private static string Efeitos(Character c) => string.Concat(c.GetSEMan().GetStatusEffects()
        .Select(e => "; " + e.name + " (" + e.m_name + ") " + (e.m_ttl > 0f ? N(e.m_ttl - e.m_time) + " s" : "sem fim")));

    private static bool TelaCheia(RectTransform r) => r.anchorMin.x == 0f && r.anchorMin.y == 0f && r.anchorMax.x == 1f && r.anchorMax.y == 1f;

    private static void Estado(Player p)
    {
        var sk = p.GetSkills();
        Escrever("jogador em " + p.transform.position + ": vida " + N(p.GetHealth()) + "/" + N(p.GetMaxHealth()) + ", éter " + N(p.m_eitr)
            + ", velocidades " + N(p.m_speed) + "/" + N(p.m_walkSpeed) + "/" + N(p.m_runSpeed) + "/" + N(p.m_crouchSpeed)
            + ", fantasma " + (p.m_ghostMode ? "sim" : "não") + ", animador " + N(p.m_animator.speed)
            + ", ElementalMagic " + N(sk.GetSkillLevel(Skills.SkillType.ElementalMagic)) + ", BloodMagic " + N(sk.GetSkillLevel(Skills.SkillType.BloodMagic))
            + ", Bows " + N(sk.GetSkillLevel(Skills.SkillType.Bows)) + Efeitos(p)
            + "; alfa " + string.Join("/", p.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => N(m.color.a))));
        foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
        {
            var ai = c.GetComponent<MonsterAI>();
            Escrever("criatura " + Utils.GetPrefabName(c.gameObject) + " a " + N(Vector3.Distance(c.transform.position, p.transform.position)) + " m: vida "
                + N(c.GetHealth()) + ", alvo " + (ai?.m_targetCreature != null ? Utils.GetPrefabName(ai.m_targetCreature.gameObject) : "nenhum")
                + ", alerta " + (ai != null && ai.IsAlerted() ? "sim" : "não") + Efeitos(c));
        }
        foreach (var canvas in GameObject.cena.SelectMany(g => g.GetComponentsInChildren<Canvas>()).Where(c => c.enabled && c.renderMode == RenderMode.ScreenSpaceOverlay))
            foreach (var img in canvas.GetComponentsInChildren<Image>().Where(i => i.enabled && TelaCheia(i.rectTransform)))
                Escrever("tela " + img.name + " " + img.color);
        foreach (var go in GameObject.cena.Where(g => efeitos.Contains(Utils.GetPrefabName(g))))
        {
            var ps = go.GetComponent<ParticleSystem>();
            Escrever("efeito " + go.name + " em " + go.transform.position + (ps != null ? " cor " + ps.main.startColor.color : ""));
        }
    }
}
