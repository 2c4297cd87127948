using HarmonyLib;
using UnityEngine;

namespace AnelMago;

// O dash do Arqueiro: move o personagem na direção da câmera até a distância configurada, parando
// antes de obstáculos, dá uma imunidade curta e um bônus de dano até o fim do prazo.
// O dash só muda a posição do personagem; a câmera não é mexida.
public static class Dash
{
    public static float ImuneAte;
    public static float EfeitoAte;
    public static bool BonusPronto;

    public static bool Imune => Time.time < ImuneAte;
    public static bool EfeitoAtivo => Time.time < EfeitoAte;

    /// <summary>
    /// True only from Usar until ConsumirBonus is called or the deadline passes.
    /// </summary>
    public static bool BonusAtivo => BonusPronto && EfeitoAtivo;

    public static void ConsumirBonus()
    {
        BonusPronto = false;
    }

    public static void Encerrar(Player jogador)
    {
        EfeitoAte = 0f;
        BonusPronto = false;
        AnelEfeitos.Remover(jogador, "Arqueiro");
    }

    private static int Mascara => LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    public static void Usar(Player jogador)
    {
        if (!Recargas.Tentar(jogador, "Arqueiro", AnelMagoPlugin.DashRecarga.Value)) return;

        Vector3 origem = jogador.transform.position;
        Vector3 direcao = DirecaoOlhar(jogador);
        float distancia = AnelMagoPlugin.DashDistancia.Value;

        // The ray starts one unit above the feet. It stops 0.8 short of an obstacle, so with a
        // distance of 10 and a wall at 6 the dash covers 5.2. A wall within 0.8 gives no movement.
        if (Physics.Raycast(origem + Vector3.up, direcao, out var hit, distancia + 1f, Mascara))
            distancia = Mathf.Max(0f, hit.distance - 0.8f);

        Vector3 destino = origem + direcao * distancia;
        // The ground probe spans from 1 above the target, the height of the clear ray, to 52 below
        // it, so a roof overhead is not taken for the ground. If it finds no ground, the height of
        // the starting point is kept.
        if (Physics.Raycast(destino + Vector3.up, Vector3.down, out var chao, 53f, Mascara))
            destino.y = chao.point.y + 0.1f;

        jogador.transform.position = destino;
        // The body is moved as well and its velocity zeroed, so the old momentum does not carry on
        // after the jump.
        var rb = jogador.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.position = destino;
            rb.linearVelocity = Vector3.zero;
        }
        // sincroniza a física com a nova posição imediatamente
        Physics.SyncTransforms();

        Sons.Tocar("Arqueiro", origem);
        // A second effect plays at the destination only if the jump was longer than 2 units, to
        // avoid two effects on the same spot.
        if (Vector3.Distance(origem, destino) > 2f)
            Sons.Tocar("Arqueiro", destino);

        ImuneAte = Time.time + AnelMagoPlugin.DashImunidade.Value;
        float prazo = AnelMagoPlugin.DashBonusPrazo.Value;
        // A deadline of 0 or less means the effect has no time limit and lasts until Encerrar.
        EfeitoAte = prazo > 0f ? Time.time + prazo : float.MaxValue;
        BonusPronto = true;

        AnelEfeitos.Aplicar(jogador, "Arqueiro");
    }

    private static Vector3 DirecaoOlhar(Player jogador)
    {
        // The direction is flattened so the dash stays horizontal. Looking almost straight up or
        // down leaves a tiny vector, so the body's facing is used instead.
        Vector3 d = Camera.main != null ? Camera.main.transform.forward : jogador.transform.forward;
        d.y = 0f;
        if (d.sqrMagnitude < 0.01f)
        {
            d = jogador.transform.forward;
            d.y = 0f;
        }
        return d.normalized;
    }
}

// Frames de invencibilidade: o dano chega ao jogador pelo RPC_Damage, então cortá-lo no jogador
// local enquanto a imunidade dura ignora o golpe.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class Character_Imunidade_Patch
{
    private static bool Prefix(Character __instance)
    {
        // Returning false skips the original RPC_Damage entirely for the local player while
        // immune.
        if (Dash.Imune && __instance == Player.m_localPlayer) return false;
        return true;
    }
}

// O bônus de dano do Dash: multiplica o dano dos golpes do jogador local em outras criaturas
// enquanto o efeito está ativo.
[HarmonyPatch(typeof(Character), "Damage")]
public static class Character_Bonus_Patch
{
    private static bool avisou;

    private static void Prefix(Character __instance, HitData hit)
    {
        if (!Dash.EfeitoAtivo || hit == null) return;
        var jogador = Player.m_localPlayer;
        if (jogador == null || __instance == jogador) return;
        if (hit.GetAttacker() != jogador) return;
        // Applies to every hit during the effect, not only the first. With a multiplier of 1.5,
        // 100 damage becomes 150.
        hit.m_damage.Modify(AnelMagoPlugin.DashMultiplicador.Value);
        if (!avisou)
        {
            avisou = true;
            AnelMagoPlugin.Log.LogInfo("Arqueiro: golpe com dano x" + AnelMagoPlugin.DashMultiplicador.Value.ToString("0.##"));
        }
    }
}

// Animação rápida: durante o efeito do Dash acelera o animador e a carga do arco; durante o Berserk
// acelera os ataques. Fora disso devolve a velocidade normal.
[HarmonyPatch(typeof(Player), "Update")]
public static class Player_AnimacaoRapida_Patch
{
    private static System.Reflection.PropertyInfo propVelocidade;

    private static bool acelerado;
    private static bool iniciou;
    private static bool temArco;
    private static Skills.SkillType tipoArco;

    private static readonly System.Reflection.FieldInfo campoPuxar =
        AccessTools.Field(typeof(Player), "m_attackDrawTime");
    private static readonly System.Reflection.FieldInfo campoAnimador =
        AccessTools.Field(typeof(Character), "m_animator");
    private static readonly System.Collections.Generic.HashSet<string> jaDisse = new();

    private static void Dizer(string chave, string texto, bool aviso)
    {
        if (!jaDisse.Add(chave)) return;
        if (aviso) AnelMagoPlugin.Log.LogWarning("Animacao rapida: " + texto);
        else AnelMagoPlugin.Log.LogInfo("Animacao rapida: " + texto);
    }

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        // The bow check comes before Berserk, so drawing a bow during both uses the bow speed.
        if (Dash.EfeitoAtivo && PuxandoArco(__instance))
        {
            DefinirVelocidadeAnimacao(__instance, AnelMagoPlugin.ArcoVelocidade.Value);
            SomarCarga(__instance);
            return;
        }

        // A Berserk multiplier of exactly 1 is skipped, so the normal-speed reset below handles
        // it.
        if (Berserk.Ligado && __instance.InAttack() && AnelMagoPlugin.BerserkVelocidadeAtaque.Value != 1f)
        {
            DefinirVelocidadeAnimacao(__instance, AnelMagoPlugin.BerserkVelocidadeAtaque.Value);
            return;
        }

        // Acabou a animação: devolve ao normal
        if (acelerado)
            DefinirVelocidadeAnimacao(__instance, 1f);
    }

    // InAttack cobre o instante do disparo; o LerCarga cobre os quadros em que o arco ainda está carregando.
    private static bool PuxandoArco(Player jogador)
    {
        var arma = jogador.GetCurrentWeapon();
        if (arma == null || arma.m_shared == null) return false;
        if (!iniciou)
        {
            iniciou = true;
            // The bow skill is resolved by name once. If the enum has no "Bows" value, bow
            // acceleration never happens.
            temArco = System.Enum.TryParse("Bows", out tipoArco);
        }
        if (!temArco || arma.m_shared.m_skillType != tipoArco) return false;
        return jogador.InAttack() || LerCarga(jogador) > 0f;
    }

    private static float LerCarga(Player jogador)
    {
        if (campoPuxar == null) return 0f;
        try { return (float)campoPuxar.GetValue(jogador); }
        catch { return 0f; }
    }

    private static void SomarCarga(Player jogador)
    {
        if (campoPuxar == null)
        {
            Dizer("carga", "campo m_attackDrawTime nao encontrado (so a animacao foi acelerada)", true);
            return;
        }
        try
        {
            float carga = (float)campoPuxar.GetValue(jogador);
            // Extra charge is added only while the bow is drawing. Adding deltaTime·(v−1) on top
            // of the game's own progress gives a total rate of v. With v = 1.5, 0.5 s of extra
            // draw is added per second.
            if (carga <= 0f) return;
            campoPuxar.SetValue(jogador, carga + UnityEngine.Time.deltaTime * (AnelMagoPlugin.ArcoVelocidade.Value - 1f));
        }
        catch (System.Exception ex)
        {
            Dizer("carga", "falhou ao somar a carga: " + ex.Message, true);
        }
    }

    private static void DefinirVelocidadeAnimacao(Player jogador, float velocidade)
    {
        try
        {
            if (campoAnimador == null)
            {
                Dizer("anim", "campo m_animator nao encontrado em Character", true);
                return;
            }
            var animador = campoAnimador.GetValue(jogador);
            if (animador == null) return;
            if (propVelocidade == null)
                propVelocidade = animador.GetType().GetProperty("speed");
            if (propVelocidade == null)
            {
                Dizer("anim", "propriedade speed nao encontrada no animador", true);
                return;
            }
            propVelocidade.SetValue(animador, velocidade, null);
            acelerado = velocidade != 1f;
            if (acelerado) Dizer("ativo", "animacao acelerada", false);
        }
        catch (System.Exception ex)
        {
            Dizer("anim", "falhou: " + ex.Message, true);
        }
    }
}
