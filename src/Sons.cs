/*
 * Plays sound and particle effects for the abilities by looking up game prefabs by name.
 * Configurar must run first: it binds the two on/off switches and one comma-separated name list
 * per key, in each of the Sons and Visuais sections. Every Tocar overload ends in Criar, which
 * spawns the first name in the list that resolves. Criar can tint the spawned object through
 * Tingir, and it schedules its destruction. A key with no entry, or with an empty list, plays
 * nothing, and errors are logged once per key and never thrown.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace AnelMago;

// Sons e efeitos visuais das habilidades: carregados pelo NOME na ZNetScene (ou no PrefabManager)
// e criados no ponto do evento, sendo apagados sozinhos depois de alguns segundos. Cada chave é
// configurável em duas seções, Sons e Visuais, com uma lista de nomes separados por vírgula.
public static class Sons
{
    private static void Dizer(string chave, string texto, bool aviso)
    {
        // HashSet.Add returns false for a repeat key, so each message is logged only once; keys
        // include the ability key, so each ability warns separately.
        if (!jaDisse.Add(chave)) return;
        if (aviso) AnelMagoPlugin.Log.LogWarning("Sons: " + texto);
        else AnelMagoPlugin.Log.LogInfo("Sons: " + texto);
    }

    private static ConfigEntry<bool> ligarSons, ligarVisuais;
    /// <summary>
    /// Keyed by ability name; the same key can appear in both sections, and a key missing from one
    /// section simply gives nothing there.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> sons = new();
    private static readonly Dictionary<string, ConfigEntry<string>> visuais = new();
    private static readonly HashSet<string> jaDisse = new();

    public static void Configurar(ConfigFile cfg)
    {
        ligarSons = cfg.Bind("Sons", "Ligado", true, "Liga os efeitos sonoros das habilidades");
        ligarVisuais = cfg.Bind("Visuais", "Ligado", true, "Liga os efeitos visuais (partículas) das habilidades");

        Som(cfg, "Equipar", "sfx_gui_craftitem_end,sfx_gui_moveitem", "Som ao equipar um anel");
        Som(cfg, "Desequipar", "sfx_gui_moveitem", "Som ao desequipar um anel");
        Som(cfg, "Pronto", "sfx_Potion_stamina_Start", "Som quando a recarga de uma habilidade termina");
        Som(cfg, "Mago", "sfx_stafffrostorbs_cast,sfx_weapons_lightning_enable,sfx_staff_lightning_charge", "Som do éter infinito");
        Som(cfg, "Arqueiro", "sfx_dodge,sfx_fenring_jump_start", "Som do dash");
        Som(cfg, "Assassino", "sfx_demister_start,sfx_staffspiritcaller_cast", "Som ao ficar invisível");
        // An empty default means no sound for this key unless the user sets one.
        Som(cfg, "AssassinoGolpe", "", "Som do golpe furtivo (o efeito visual fx_backstab já tem som próprio)");
        Som(cfg, "Tank", "sfx_dverger_vo_attack,sfx_goblinbrute_shout", "Som do grito de guerra do Tank");
        Som(cfg, "Guerreiro", "sfx_asksvin_alert,sfx_fader_charredsummon_roar,sfx_trollfire_roar", "Som do rugido do Berserk");

        Visual(cfg, "Pronto", "", "Efeito visual quando a recarga termina");
        Visual(cfg, "Mago", "vfx_Potion_eitr_minor", "Efeito visual do éter infinito (pintado com a cor do anel do Mago)");
        Visual(cfg, "Fraqueza", "vfx_BloodHit", "Efeito visual em cada criatura que recebe a fraqueza do Tank");
        Visual(cfg, "Arqueiro", "fx_perfectdodge,vfx_perfectblock", "Efeito visual do dash (aparece na saída e na chegada)");
        Visual(cfg, "Assassino", "vfx_ghost_death,vfx_wraith_death", "Efeito visual ao ficar invisível");
        Visual(cfg, "AssassinoGolpe", "fx_backstab", "Efeito visual do golpe furtivo");
        Visual(cfg, "Tank", "fx_guardstone_activate,vfx_blocked", "Efeito visual da provocação do Tank");
        Visual(cfg, "Guerreiro", "fx_Adrenaline1,vfx_Potion_health_medium", "Efeito visual do Berserk");
    }

    private static void Som(ConfigFile cfg, string chave, string padrao, string descricao)
    {
        sons[chave] = cfg.Bind("Sons", chave, padrao,
            descricao + ". Nomes de efeitos do jogo separados por vírgula; toca o primeiro que existir. Vazio = nenhum.");
    }

    private static void Visual(ConfigFile cfg, string chave, string padrao, string descricao)
    {
        visuais[chave] = cfg.Bind("Visuais", chave, padrao,
            descricao + ". Nomes de efeitos do jogo separados por vírgula; usa o primeiro que existir. Vazio = nenhum.");
    }

    /// <summary>
    /// A null player returns at once; otherwise the effect plays at the player's position.
    /// </summary>
    public static void Tocar(Player jogador, string chave)
    {
        if (jogador == null) return;
        Tocar(chave, jogador.transform.position);
    }

    public static void Tocar(Player jogador, string chave, Color tinta)
    {
        if (jogador == null) return;
        Tocar(chave, jogador.transform.position, tinta);
    }

    public static void Tocar(string chave, Vector3 onde)
    {
        Tocar(chave, onde, null);
    }

    /// <summary>
    /// Sounds are never tinted. Visuals are spawned one unit above the point, so they sit around
    /// the body rather than at the feet.
    /// </summary>
    public static void Tocar(string chave, Vector3 onde, Color? tinta)
    {
        try
        {
            // If Configurar has not run, the switches are null and nothing is spawned.
            if (ligarSons != null && ligarSons.Value)
                Criar(sons, chave, onde, "som", null);
            if (ligarVisuais != null && ligarVisuais.Value)
                Criar(visuais, chave, onde + Vector3.up, "visual", tinta);
        }
        catch (Exception e)
        {
            Dizer("erro" + chave, "falhou em " + chave + ": " + e.Message, true);
        }
    }

    /// <summary>
    /// Unlike Tocar, this adds no upward offset and plays no sound.
    /// </summary>
    public static void SoVisual(string chave, Vector3 onde)
    {
        try
        {
            if (ligarVisuais != null && ligarVisuais.Value)
                Criar(visuais, chave, onde, "visual", null);
        }
        catch (Exception e)
        {
            Dizer("erro" + chave, "falhou em " + chave + ": " + e.Message, true);
        }
    }

    // Cria o primeiro nome da lista que existir no jogo; o objeto some sozinho depois de 15 segundos.
    private static void Criar(Dictionary<string, ConfigEntry<string>> lista, string chave, Vector3 onde, string tipo, Color? tinta)
    {
        if (!lista.TryGetValue(chave, out var entrada)) return;
        string valor = entrada.Value ?? "";
        // An empty or whitespace-only value means none and logs no warning.
        if (valor.Trim().Length == 0) return;

        // Names are tried left to right. Blank items such as a trailing comma are skipped, and the
        // return after the first spawn means only one name ever plays.
        foreach (var parte in valor.Split(','))
        {
            string nome = parte.Trim();
            if (nome.Length == 0) continue;
            var prefab = Achar(nome);
            if (prefab == null) continue;

            var obj = UnityEngine.Object.Instantiate(prefab, onde, Quaternion.identity);
            Dizer(tipo + chave, tipo + " de " + chave + " = " + nome, false);
            // Tinting errors are caught here, so the spawned object still gets its timed
            // destruction.
            if (tinta.HasValue)
            {
                try
                {
                    Tingir(obj, tinta.Value);
                }
                catch (Exception e)
                {
                    Dizer("tinta" + chave, "nao deu para pintar " + nome + ": " + e.Message, true);
                }
            }
            // Prefabs that already carry TimedDestruction keep their own lifetime. Otherwise,
            // objects with a ZNetView get a TimedDestruction set to 15 seconds instead of a plain
            // Destroy.
            if (obj.GetComponent<TimedDestruction>() == null)
            {
                if (obj.GetComponent<ZNetView>() == null)
                    UnityEngine.Object.Destroy(obj, 15f);
                else
                    obj.AddComponent<TimedDestruction>().Trigger(15f);
            }
            return;
        }
        // Only reached when no name resolved to a prefab.
        Dizer("falta" + tipo + chave, "nenhum " + tipo + " encontrado para " + chave + " (" + valor + ")", true);
    }

    // Pinta partículas, materiais e luzes com o matiz da cor dada, mantendo saturação e brilho.
    private static void Tingir(GameObject obj, Color tinta)
    {
        // Only the hue of the tint is used; each color keeps its own saturation and value.
        Color.RGBToHSV(tinta, out float matiz, out _, out _);

        foreach (var ps in obj.GetComponentsInChildren<ParticleSystem>(true))
        {
            var principal = ps.main;
            principal.startColor = Matiz(principal.startColor, matiz);
            // Color over lifetime is changed only when that module is enabled.
            var vida = ps.colorOverLifetime;
            if (vida.enabled)
                vida.color = Matiz(vida.color, matiz);
        }

        var propriedades = new[] { "_Color", "_TintColor", "_EmissionColor" };
        // The list is filled with every per-renderer material instance below, so the component can
        // destroy them with the object.
        var copias = obj.AddComponent<MateriaisTingidos>().Copias;
        foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
        {
            // Reading materials gives per-renderer instances, so the prefab's shared materials are
            // left untouched. The instances are destroyed with the object.
            foreach (var m in renderer.materials)
            {
                if (m == null) continue;
                copias.Add(m);
                foreach (var prop in propriedades)
                    if (m.HasProperty(prop))
                        m.SetColor(prop, Matiz(m.GetColor(prop), matiz));
            }
        }

        foreach (var luz in obj.GetComponentsInChildren<Light>(true))
            luz.color = Matiz(luz.color, matiz);
    }

    private static Color Matiz(Color c, float h)
    {
        Color.RGBToHSV(c, out _, out float s, out float v);
        // Near-grey colors have no meaningful hue, so they are kept: white (saturation 0) stays
        // white instead of turning into the tint.
        if (s < 0.08f) return c;
        // The true argument allows HDR output, so bright emission colors with a value above 1 keep
        // their intensity. Alpha is copied back from the input.
        var nova = Color.HSVToRGB(h, s, v, true);
        nova.a = c.a;
        return nova;
    }

    private static Gradient Matiz(Gradient g, float h)
    {
        // A null gradient stays null.
        if (g == null) return null;
        // colorKeys returns a copy of the array, so the new keys are set on a new Gradient with
        // the same mode and the original alpha keys.
        var chaves = g.colorKeys;
        for (int i = 0; i < chaves.Length; i++)
            chaves[i].color = Matiz(chaves[i].color, h);
        var novo = new Gradient { mode = g.mode };
        novo.SetKeys(chaves, g.alphaKeys);
        return novo;
    }

    private static ParticleSystem.MinMaxGradient Matiz(ParticleSystem.MinMaxGradient g, float h)
    {
        // Each mode stores its colors in different members, so only the ones that mode uses are
        // changed; any other mode is returned unchanged.
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color:
                g.color = Matiz(g.color, h);
                break;
            case ParticleSystemGradientMode.TwoColors:
                g.colorMin = Matiz(g.colorMin, h);
                g.colorMax = Matiz(g.colorMax, h);
                break;
            case ParticleSystemGradientMode.Gradient:
            // Random color mode keeps its palette in the single gradient member, the same as
            // Gradient mode.
            case ParticleSystemGradientMode.RandomColor:
                g.gradient = Matiz(g.gradient, h);
                break;
            case ParticleSystemGradientMode.TwoGradients:
                g.gradientMin = Matiz(g.gradientMin, h);
                g.gradientMax = Matiz(g.gradientMax, h);
                break;
        }
        return g;
    }

    private static GameObject Achar(string nome)
    {
        GameObject prefab = null;
        // Game prefabs come from ZNetScene first; when it is absent or lacks the name, Jotunn's
        // PrefabManager is asked. An exception there counts as not found.
        if (ZNetScene.instance != null)
            prefab = ZNetScene.instance.GetPrefab(nome);
        if (prefab == null)
        {
            try { prefab = PrefabManager.Instance.GetPrefab(nome); }
            catch { prefab = null; }
        }
        return prefab;
    }
}

// Apaga, junto com o efeito, as cópias de material que o Tingir criou.
public class MateriaisTingidos : MonoBehaviour
{
    /// <summary>
    /// Tingir fills this list right after AddComponent.
    /// </summary>
    public readonly List<Material> Copias = new();

    private void OnDestroy()
    {
        // Unity's OnDestroy runs when the effect object is destroyed, including by the 15-second
        // timer, so the tinted copies do not outlive it.
        foreach (var m in Copias) Destroy(m);
    }
}
