/*
 * Turns on an invisibility mode for the local player and ends it later. Assassino.Usar reads the
 * current ghost flag, turns ghost mode on through reflection, multiplies the movement speeds
 * through Movimento, and hands the chosen opacity to Transparencia. It then sets Ligado and the
 * end time Fim. Transparencia swaps the player's mesh materials for faded copies and keeps the
 * originals so it can restore them. The Update postfix watches Ligado and Fim, calls Encerrar on
 * death or timeout, and sweeps again every half second. Encerrar puts back ghost mode, speed and
 * materials in that order.
 */
using HarmonyLib;
using UnityEngine;

namespace AnelMago;

// Modo invisível do Assassino: liga o modo fantasma do jogo (SetGhostMode ou o campo m_ghostMode),
// para que as criaturas ignorem o jogador, e aplica velocidade e transparência até o fim da duração.
// Ao encerrar, o modo fantasma só é desligado se já não estava ligado antes.
public static class Assassino
{
    /// <summary>
    /// Shared with the Update and Damage patches: they only act while this is true, and the Damage
    /// patch ends the mode on the first hit.
    /// </summary>
    public static bool Ligado;
    /// <summary>
    /// End moment in Time.time seconds; Usar pushes it forward again on every successful use, so a
    /// second use extends the duration.
    /// </summary>
    public static float Fim;
    /// <summary>
    /// Ghost state from before the first activation; Encerrar uses it to leave ghost mode on if it
    /// was already on.
    /// </summary>
    private static bool eraFantasma;

    private static void Dizer(string chave, string texto, bool aviso)
    {
        // HashSet.Add returns false for a key it already holds, so each key is logged only once
        // per session.
        if (!jaDisse.Add(chave)) return;
        if (aviso) AnelMagoPlugin.Log.LogWarning("Assassino: " + texto);
        else AnelMagoPlugin.Log.LogInfo("Assassino: " + texto);
    }

    public static void Usar(Player jogador)
    {
        if (!Recargas.Tentar(jogador, "Assassino", AnelMagoPlugin.AssassinoRecarga.Value)) return;

        // Read only when the mode is off, so using it again while active does not record the
        // mode's own ghost state as the original.
        if (!Ligado) eraFantasma = LerFantasma(jogador);
        DefinirFantasma(jogador, true);
        Sons.Tocar(jogador, "Assassino");
        Movimento.Aplicar(jogador, AnelMagoPlugin.AssassinoVelocidade.Value);
        Transparencia.Aplicar(jogador, AnelMagoPlugin.AssassinoOpacidade.Value);
        Fim = Time.time + AnelMagoPlugin.AssassinoDuracao.Value;
        Ligado = true;

        AnelEfeitos.Aplicar(jogador, "Assassino");
    }

    public static void Encerrar(Player jogador)
    {
        // Encerrar can be reached from both the furtive hit and the Update patch, and this guard
        // makes the second call do nothing.
        if (!Ligado) return;

        // State is cleared before restoring, so an exception below still leaves the mode off.
        Ligado = false;
        Fim = 0f;
        try
        {
            if (jogador != null)
            {
                // If jogador is null, ghost mode, speed and effects are not restored, but the
                // flags are still cleared.
                if (!eraFantasma) DefinirFantasma(jogador, false);
                Movimento.Restaurar(jogador);
                AnelEfeitos.Remover(jogador, "Assassino");
            }
        }
        catch (System.Exception e)
        {
            Dizer("encerrar", "erro ao encerrar: " + e.Message, true);
        }
        // Outside the try and the null check, so materials are always put back, whatever happened
        // above.
        Transparencia.Restaurar();
    }

    private static bool LerFantasma(Player jogador)
    {
        // Without the field this reports false, even when only SetGhostMode exists, so Encerrar
        // will then turn ghost mode off.
        try { return campoFantasma != null && (bool)campoFantasma.GetValue(jogador); }
        catch { return false; }
    }

    private static void DefinirFantasma(Player jogador, bool ligar)
    {
        try
        {
            // The method is preferred over writing the field directly; if neither exists, only a
            // warning is logged.
            if (metodoFantasma != null)
            {
                metodoFantasma.Invoke(jogador, new object[] { ligar });
                Dizer("ghost", "modo fantasma via metodo SetGhostMode", false);
            }
            else if (campoFantasma != null)
            {
                campoFantasma.SetValue(jogador, ligar);
                Dizer("ghost", "modo fantasma via campo m_ghostMode", false);
            }
            else
            {
                Dizer("ghost", "nao achei SetGhostMode nem m_ghostMode em Player (criaturas NAO vao ignorar)", true);
            }
        }
        catch (System.Exception e)
        {
            Dizer("ghosterro", "falhou ao mudar o modo fantasma: " + e.Message, true);
        }
    }

    private static readonly System.Reflection.FieldInfo campoFantasma =
        AccessTools.Field(typeof(Player), "m_ghostMode");
    private static readonly System.Reflection.MethodInfo metodoFantasma =
        AccessTools.Method(typeof(Player), "SetGhostMode", new[] { typeof(bool) });
    private static readonly System.Collections.Generic.HashSet<string> jaDisse = new();
}

// Transparência do personagem: substitui os materiais das peças por cópias com um shader em modo
// fade, com render queue transparente, e preserva a cor de cada material. Restaura ao fim.
public static class Transparencia
{
    private static readonly System.Collections.Generic.List<Guardado> guardados = new();
    private static readonly System.Collections.Generic.HashSet<Renderer> vistos = new();
    /// <summary>
    /// Tried in this order; the first shader that Shader.Find returns is kept.
    /// </summary>
    private static readonly string[] NomesShader =
    {
        "Standard",
        "Legacy Shaders/Transparent/Diffuse",
        "Sprites/Default"
    };
    /// <summary>
    /// The search happens only once: if no shader is found, later calls never look again, and
    /// transparency stays off.
    /// </summary>
    private static bool buscou = false;
    private static Shader shader;
    private static float alfa = 1f;

    public static void Aplicar(Player jogador, float opacidade)
    {
        // Stored even when near 1, so Varrer also skips the player in that case.
        alfa = opacidade;
        if (alfa >= 0.99f) return;

        if (!buscou)
        {
            buscou = true;
            foreach (var nome in NomesShader)
            {
                shader = Shader.Find(nome);
                if (shader != null)
                {
                    AnelMagoPlugin.Log.LogInfo("Assassino: transparencia usando o shader " + nome);
                    break;
                }
            }
            if (shader == null)
                AnelMagoPlugin.Log.LogWarning("Assassino: nenhum shader com transparencia encontrado (o personagem nao vai ficar transparente)");
        }

        Varrer(jogador);
    }

    public static void Varrer(Player jogador)
    {
        if (shader == null || alfa >= 0.99f || jogador == null) return;
        // The true argument includes inactive children. Renderers already in vistos are skipped,
        // so the half-second sweeps only touch parts added since the last one.
        foreach (var renderer in jogador.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            if (vistos.Contains(renderer)) continue;
            // The name test takes both MeshRenderer and SkinnedMeshRenderer and leaves out other
            // renderer types.
            if (!renderer.GetType().Name.Contains("MeshRenderer")) continue;
            vistos.Add(renderer);
            try
            {
                Material[] orig = renderer.sharedMaterials;
                var copias = new Material[orig.Length];
                for (int k = 0; k < orig.Length; k++)
                {
                    // Empty slots stay null in the copy array, so material indices still line up
                    // with the mesh.
                    if (orig[k] == null) continue;
                    // A copy keeps the original's properties and textures; only the copy gets the
                    // new shader, so the shared original is never changed.
                    var m = new Material(orig[k]);
                    m.shader = shader;
                    ConfigurarFade(m);
                    if (m.HasProperty("_Color"))
                    {
                        var c = m.color;
                        c.a = alfa;
                        m.color = c;
                    }
                    copias[k] = m;
                }
                // The originals and copies are kept together so Restaurar can swap them back and
                // free only what was created here.
                renderer.sharedMaterials = copias;
                guardados.Add(new Guardado { Renderer = renderer, Originais = orig, Copias = copias });
            }
            catch (System.Exception e)
            {
                AnelMagoPlugin.Log.LogWarning("Assassino: falha na transparencia de uma peca: " + e.Message);
            }
        }
    }

    private static void ConfigurarFade(Material m)
    {
        // In the Standard shader, mode 2 is Fade. Properties a shader lacks are skipped, while the
        // keywords and render queue are set on every material.
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // Putting the copy in the Transparent queue makes it draw after opaque geometry, which
        // lets the alpha blend show what is behind it.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    public static void Restaurar()
    {
        foreach (var g in guardados)
        {
            try
            {
                if (g.Renderer != null) g.Renderer.sharedMaterials = g.Originais;
                foreach (var m in g.Copias)
                    if (m != null) UnityEngine.Object.Destroy(m);
            }
            catch { }
        }
        guardados.Clear();
        // Clearing vistos lets the next activation treat every renderer as new again.
        vistos.Clear();
    }

    private class Guardado
    {
        public Renderer Renderer;
        public Material[] Originais;
        public Material[] Copias;
    }
}

// Acaba o efeito quando o jogador morre ou a duração termina; enquanto dura, varre a cada meio
// segundo as peças novas do personagem para deixá-las transparentes também.
[HarmonyPatch(typeof(Player), "Update")]
public static class Player_Assassino_Patch
{
    /// <summary>
    /// Static, so one timer is shared across calls; it only needs to move forward while the mode is
    /// on.
    /// </summary>
    private static float proximaVarredura;

    private static void Postfix(Player __instance)
    {
        if (!Assassino.Ligado || __instance != Player.m_localPlayer) return;
        // The timeout is checked every frame for the local player, so the effect ends at most one
        // frame late.
        if (__instance.IsDead() || Time.time >= Assassino.Fim)
        {
            Assassino.Encerrar(__instance);
            return;
        }
        if (Time.time >= proximaVarredura)
        {
            proximaVarredura = Time.time + 0.5f;
            Transparencia.Varrer(__instance);
        }
    }
}
