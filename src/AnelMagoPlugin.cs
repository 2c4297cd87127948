/*
 * Loads the mod's settings, registers the ring items and applies each Harmony patch class on its
 * own, then turns a key press by the local player into the ability of the equipped ring. The press
 * is routed by the class string of the equipped ring, and each ability first asks Recargas for a
 * cooldown slot. Recargas keeps one end time per class and announces when it has passed. The Mago
 * ability is a timed window in EterInfinito that the eitr and damage patches read every frame.
 * While it is open, eitr checks pass, eitr use is skipped, the eitr bar cannot fall below its
 * starting value and the player's magic hits deal multiplied damage.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AnelMago
{
    [BepInPlugin("seunome.valheim.anelmago", "Anéis Rúnicos", "1.3.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class AnelMagoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set from the plugin's logger in Awake; static code such as the patches logs through it,
        /// so it is null until Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Every setting below is bound in Awake and read through .Value where it is used rather
        /// than copied into a field, so a changed value is seen on the next read.
        /// </summary>
        internal static ConfigEntry<UnityEngine.KeyCode> Tecla;
        internal static ConfigEntry<float> TrocaSegundos;
        internal static ConfigEntry<bool> Receitas;
        internal static ConfigEntry<bool> ModeloDeAnel;
        internal static ConfigEntry<bool> AvisoPronto;

        internal static ConfigEntry<float> Duracao;
        internal static ConfigEntry<float> Recarga;
        internal static ConfigEntry<float> MagoBonusHabilidade;
        internal static ConfigEntry<float> MagoMultiplicadorDano;
        internal static ConfigEntry<bool> ModoTeste;
        internal static ConfigEntry<float> TesteRecarga;

        internal static ConfigEntry<float> DashDistancia;
        internal static ConfigEntry<float> DashImunidade;
        internal static ConfigEntry<float> DashMultiplicador;
        internal static ConfigEntry<float> DashBonusPrazo;
        internal static ConfigEntry<float> DashRecarga;
        internal static ConfigEntry<float> ArcoVelocidade;

        internal static ConfigEntry<float> AssassinoDuracao;
        internal static ConfigEntry<float> AssassinoRecarga;
        internal static ConfigEntry<float> AssassinoVelocidade;
        internal static ConfigEntry<float> AssassinoOpacidade;
        internal static ConfigEntry<float> AssassinoEscuridao;

        internal static ConfigEntry<float> TankDuracao;
        internal static ConfigEntry<float> TankRecarga;
        internal static ConfigEntry<float> TankRaio;
        internal static ConfigEntry<float> TankReducaoBase;
        internal static ConfigEntry<float> TankDefesaPorDez;
        internal static ConfigEntry<float> TankDefesaMax;
        internal static ConfigEntry<float> TankVelocidade;
        internal static ConfigEntry<float> TankFraqueza;
        internal static ConfigEntry<float> TankFraquezaDuracao;

        internal static ConfigEntry<bool> DropLigado;
        internal static ConfigEntry<float> DropPrimeiroBoss;
        internal static ConfigEntry<float> DropAumento;
        internal static ConfigEntry<string> DropBosses;

        internal static ConfigEntry<bool> DropMobsLigado;
        internal static ConfigEntry<float> DropMobsChance;
        internal static ConfigEntry<string> DropMobs;

        internal static ConfigEntry<float> BerserkDuracao;
        internal static ConfigEntry<float> BerserkRecarga;
        internal static ConfigEntry<float> BerserkDanoBase;
        internal static ConfigEntry<float> BerserkDanoMax;
        internal static ConfigEntry<float> BerserkDanoRecebido;
        internal static ConfigEntry<float> BerserkCustoDeVida;
        internal static ConfigEntry<float> BerserkVelocidadeAtaque;
        internal static ConfigEntry<float> BerserkVelocidade;
        internal static ConfigEntry<float> BerserkVermelho;

        private void Awake()
        {
            Log = Logger;

            // Keys are identified by section plus key in BepInEx, which is why DuracaoSegundos and
            // RecargaSegundos can exist both under Habilidade (the Mago values) and under Tank
            // without clashing.
            Tecla = Config.Bind("Habilidade", "Tecla", KeyCode.Q, "Tecla que ativa a habilidade do anel equipado");
            Duracao = Config.Bind("Habilidade", "DuracaoSegundos", 5f, "Mago: duração do éter infinito");
            Recarga = Config.Bind("Habilidade", "RecargaSegundos", 30f, "Mago: tempo até poder usar de novo");
            TrocaSegundos = Config.Bind("Anel", "TrocaDeAnelSegundos", 10f, "Espera entre equipar/desequipar anéis");
            Receitas = Config.Bind(
                "Anel",
                "ReceitasNaForja",
                false,
                "Os anéis podem ser fabricados na forja. Desligado por padrão: os anéis só vêm de drops (precisa reiniciar o jogo para mudar)"
            );
            ModeloDeAnel = Config.Bind(
                "Anel",
                "ModeloDeAnel",
                true,
                "Troca o modelo da joia por um anel quando o item está no chão (precisa reiniciar o jogo para mudar)"
            );
            AvisoPronto = Config.Bind(
                "Habilidade",
                "AvisarQuandoPronta",
                true,
                "Mostra um aviso (e toca um som) quando a recarga de uma habilidade termina"
            );
            MagoBonusHabilidade = Config.Bind(
                "Habilidade",
                "MagoBonusDeHabilidade",
                30f,
                "Mago: pontos de habilidade somados em Magia Elemental e Magia de Sangue durante o éter infinito"
            );
            MagoMultiplicadorDano = Config.Bind(
                "Habilidade",
                "MagoMultiplicadorDeDano",
                2f,
                "Mago: multiplicador do dano das magias (Magia Elemental e Magia de Sangue) durante o éter infinito (2 = dobro)"
            );
            // When on, Recargas.Tentar replaces every ability's cooldown with TesteRecarga and
            // EsperaDeTroca returns zero.
            ModoTeste = Config.Bind(
                "Teste",
                "ModoDeTeste",
                false,
                "Liga o modo de teste: todas as habilidades recarregam em TesteRecargaSegundos e a troca de anel não tem espera. Desligue para jogar com as recargas normais."
            );
            TesteRecarga = Config.Bind(
                "Teste",
                "TesteRecargaSegundos",
                5f,
                "Recarga de todas as habilidades no modo de teste"
            );

            DashDistancia = Config.Bind("Arqueiro", "DashDistanciaMetros", 12f, "Distância do teleporte do dash");
            DashImunidade = Config.Bind("Arqueiro", "DashImunidadeSegundos", 1f, "Tempo sem receber dano depois do dash");
            DashMultiplicador = Config.Bind("Arqueiro", "DashMultiplicadorDano", 2f, "Multiplicador de dano do próximo ataque depois do dash (2 = dobro)");
            DashBonusPrazo = Config.Bind("Arqueiro", "DashBonusPrazoSegundos", 10f, "Duração do efeito do dash: tempo para usar o ataque com bônus e para o arco rápido (0 = sem prazo)");
            DashRecarga = Config.Bind("Arqueiro", "DashRecargaSegundos", 10f, "Arqueiro: tempo até poder usar o dash de novo");
            ArcoVelocidade = Config.Bind("Arqueiro", "DashVelocidadeDoArco", 1.5f, "Velocidade de puxar o arco durante o efeito do dash (1.5 = 50% mais rápido)");

            AssassinoDuracao = Config.Bind("Assassino", "InvisibilidadeDuracaoSegundos", 15f, "Duração máxima da invisibilidade (ela acaba antes se você atacar)");
            AssassinoRecarga = Config.Bind("Assassino", "InvisibilidadeRecargaSegundos", 30f, "Assassino: tempo até poder usar a invisibilidade de novo");
            AssassinoVelocidade = Config.Bind("Assassino", "InvisibilidadeVelocidade", 1.15f, "Velocidade de movimento enquanto invisível (1.15 = 15% mais rápido)");
            AssassinoOpacidade = Config.Bind("Assassino", "InvisibilidadeOpacidade", 0.25f, "Opacidade do personagem enquanto invisível (0 = some, 1 = sem efeito visual)");
            AssassinoEscuridao = Config.Bind("Assassino", "InvisibilidadeVinhetaPreta", 0.95f, "Força da vinheta preta nas bordas da tela enquanto invisível (0 = desligado, 1 = bem escuro)");

            TankDuracao = Config.Bind("Tank", "DuracaoSegundos", 20f, "Duração do efeito do Tank");
            TankRecarga = Config.Bind("Tank", "RecargaSegundos", 45f, "Tank: tempo até poder usar de novo");
            TankRaio = Config.Bind("Tank", "RaioProvocarMetros", 20f, "Distância em que as criaturas são provocadas");
            TankReducaoBase = Config.Bind("Tank", "ReducaoDeDanoBase", 0.30f, "Redução de dano base (0.30 = 30%)");
            TankDefesaPorDez = Config.Bind("Tank", "DefesaExtraPorDezPorCentoDeVida", 0.05f, "Redução extra a cada 10% da vida máxima perdida durante o efeito (0.05 = 5%)");
            TankDefesaMax = Config.Bind("Tank", "DefesaExtraMaxima", 0.30f, "Limite da redução extra (0.30 = 30%, somando com a base dá 60%)");
            TankVelocidade = Config.Bind("Tank", "Velocidade", 0.9f, "Velocidade de movimento durante o efeito (0.90 = 10% mais lento)");
            TankFraqueza = Config.Bind("Tank", "FraquezaDanoRecebido", 1.5f, "Fraqueza: as criaturas no raio recebem esse multiplicador de dano de qualquer jogador (1.5 = 50% a mais)");
            TankFraquezaDuracao = Config.Bind("Tank", "FraquezaDuracaoSegundos", 20f, "Quanto tempo a fraqueza fica nas criaturas");

            BerserkDuracao = Config.Bind("Guerreiro", "BerserkDuracaoSegundos", 15f, "Duração do Berserk");
            BerserkRecarga = Config.Bind("Guerreiro", "BerserkRecargaSegundos", 60f, "Guerreiro: tempo até poder usar o Berserk de novo");
            BerserkDanoBase = Config.Bind("Guerreiro", "BerserkDanoExtraBase", 0.25f, "Dano extra com a vida cheia (0.25 = +25%)");
            BerserkDanoMax = Config.Bind("Guerreiro", "BerserkDanoExtraMaximo", 0.75f, "Dano extra com a vida quase zerada (0.75 = +75%); entre os dois o bônus cresce conforme a vida cai");
            BerserkDanoRecebido = Config.Bind("Guerreiro", "BerserkDanoRecebido", 1.2f, "Multiplicador do dano que você recebe durante o Berserk (1.20 = 20% a mais)");
            BerserkCustoDeVida = Config.Bind("Guerreiro", "BerserkCustoDeVida", 0.5f, "Parte da vida atual que você perde ao ativar o Berserk (0.5 = cai pela metade, 0 = nada)");
            BerserkVelocidadeAtaque = Config.Bind("Guerreiro", "BerserkVelocidadeDeAtaque", 1.15f, "Velocidade dos ataques durante o Berserk (1.15 = 15% mais rápido)");
            BerserkVelocidade = Config.Bind("Guerreiro", "BerserkVelocidade", 1.1f, "Velocidade de movimento durante o Berserk (1.10 = 10% mais rápido)");
            BerserkVermelho = Config.Bind("Guerreiro", "BerserkVermelhoNaTela", 0.45f, "Força do vermelho nas bordas da tela durante o Berserk (0 = desligado, 1 = bem forte)");

            DropLigado = Config.Bind("Drop", "BossesDropamAneis", true, "Os bosses podem dropar um anel aleatório ao morrer (sempre 1 unidade, mesmo com estrelas)");
            DropPrimeiroBoss = Config.Bind("Drop", "ChanceDoPrimeiroBoss", 2f, "Chance de drop do primeiro boss da lista, em % (2 = 2%)");
            DropAumento = Config.Bind("Drop", "AumentoPorBoss", 2f, "Quanto a chance sobe a cada boss seguinte da lista, em % (2 = 2%, 4%, 6%...)");
            DropBosses = Config.Bind(
                "Drop",
                "OrdemDosBosses",
                "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,FrozenKing|FrozenKing_p2|FrozenKing_p3",
                "Bosses na ordem de progressão (nomes internos do jogo, separados por vírgula). O primeiro usa a chance inicial e cada um depois soma o aumento. Use | para vários nomes do mesmo boss."
            );

            DropMobsLigado = Config.Bind("Drop", "MobsDropamAneis", true, "Algumas criaturas comuns podem dropar o anel da classe ligada a elas (sempre 1 unidade)");
            DropMobsChance = Config.Bind("Drop", "ChanceDosMobs", 0.1f, "Chance de drop das criaturas comuns, em % (0.1 = 0,1%, ou seja, 1 em 1000)");
            DropMobs = Config.Bind(
                "Drop",
                "MobsEAneis",
                "Ghost:Assassino,StoneGolem:Tank,GoblinBrute:Guerreiro,Charred_Archer:Arqueiro,Charred_Mage:Mago",
                "Criatura:Classe do anel, separados por vírgula (nomes internos). Ghost = Fantasma, StoneGolem = Golem de Pedra, GoblinBrute = Fuling Berserker, Charred_Archer = Atirador Carbonizado, Charred_Mage = Feiticeiro Carbonizado."
            );
            // Runs after every setting above is bound and before the items are registered and the
            // patches applied.
            Sons.Configurar(Config);

            AnelItens.Registrar();

            // The Harmony id is the same string as the plugin GUID in the BepInPlugin attribute.
            Harmony harmony = new Harmony("seunome.valheim.anelmago");
            // cada remendo independente: se um falhar, os outros continuam e o erro aparece no log
            Aplicar(harmony, typeof(Player_Update_Patch));
            Aplicar(harmony, typeof(Player_HaveEitr_Patch));
            Aplicar(harmony, typeof(Player_UseEitr_Patch));
            Aplicar(harmony, typeof(Player_RefillEitr_Patch));
            Aplicar(harmony, typeof(Skills_Mago_Patch));
            Aplicar(harmony, typeof(Humanoid_UseItem_Patch));
            Aplicar(harmony, typeof(InventoryGrid_UpdateGui_Patch));
            Aplicar(harmony, typeof(InventoryGui_Update_Patch));

            Aplicar(harmony, typeof(Character_Imunidade_Patch));
            Aplicar(harmony, typeof(Character_Bonus_Patch));
            Aplicar(harmony, typeof(Player_AnimacaoRapida_Patch));

            Aplicar(harmony, typeof(Player_Assassino_Patch));
            Aplicar(harmony, typeof(Character_Furtivo_Patch));
            Aplicar(harmony, typeof(Player_Vinheta_Patch));

            Aplicar(harmony, typeof(Player_Tank_Patch));
            Aplicar(harmony, typeof(Character_Tank_Patch));

            Aplicar(harmony, typeof(Player_Berserk_Patch));
            Aplicar(harmony, typeof(Character_BerserkDano_Patch));
            Aplicar(harmony, typeof(Character_BerserkRecebido_Patch));

            Aplicar(harmony, typeof(CharacterDrop_Aneis_Patch));
            // This class and Character_Fraqueza_Patch both prefix Character.Damage and each
            // multiplies the same HitData, so their factors compound: with the defaults, a magic
            // hit of 40 on a weakened creature becomes 40 × 2 × 1.5 = 120.
            Aplicar(harmony, typeof(Character_MagoDano_Patch));
            Aplicar(harmony, typeof(Character_Fraqueza_Patch));

            if (ModoTeste.Value)
            {
                Logger.LogWarning("MODO DE TESTE LIGADO: recargas de " + TesteRecarga.Value + "s e troca de anel sem espera");
            }

            Logger.LogInfo("Anéis Rúnicos carregado!");
        }

        /// <summary>
        /// Applies the Harmony attributes of one patch class. Any exception, for example when a
        /// target method cannot be found, is logged with the class name and swallowed, so the
        /// classes after it in Awake still get patched.
        /// </summary>
        private void Aplicar(Harmony harmony, Type tipo)
        {
            try
            {
                harmony.CreateClassProcessor(tipo).Patch();
                Logger.LogInfo("Remendo OK: " + tipo.Name);
            }
            catch (Exception e)
            {
                Logger.LogError("Remendo FALHOU: " + tipo.Name + " -> " + e.Message);
            }
        }

        /// <summary>
        /// Gives the wait between ring swaps in seconds; in test mode it is zero no matter what
        /// TrocaDeAnelSegundos holds.
        /// </summary>
        public static float EsperaDeTroca()
        {
            // no modo de teste não tem espera nenhuma ao trocar de anel
            return ModoTeste.Value ? 0f : TrocaSegundos.Value;
        }
    }

    /// <summary>
    /// Cooldowns keyed by class string and shared by every ring ability. fim holds the Time.time at
    /// which each class may be used again. esperando holds the classes whose end has not yet been
    /// handled by Atualizar, so each activation gives at most one ready notice.
    /// </summary>
    public static class Recargas
    {
        private static readonly Dictionary<string, float> fim = new Dictionary<string, float>();
        private static readonly List<string> esperando = new List<string>();

        /// <summary>
        /// Checks and starts a cooldown in one step. If the class's end time is still ahead, it
        /// shows the remaining time rounded up (end 100.0, now 97.2 gives "3s") and returns false
        /// without changing anything. Otherwise it records a new end time and returns true, so
        /// callers must start their effect only on true. A class with no entry yet is always
        /// allowed.
        /// </summary>
        public static bool Tentar(Player jogador, string classe, float segundos)
        {
            float t;
            if (fim.TryGetValue(classe, out t) && Time.time < t)
            {
                jogador.Message(MessageHud.MessageType.Center, "Em recarga: " + Mathf.CeilToInt(t - Time.time) + "s");
                return false;
            }
            // Test mode overrides the length the caller passed in, so every ability gets the same
            // TesteRecarga cooldown.
            if (AnelMagoPlugin.ModoTeste.Value) segundos = AnelMagoPlugin.TesteRecarga.Value;
            fim[classe] = Time.time + segundos;
            // The Contains check keeps a single pending entry per class, even if the class is
            // started again before its last end was handled.
            if (!esperando.Contains(classe)) esperando.Add(classe);
            return true;
        }

        /// <summary>
        /// Called every frame for the local player. It walks the list backwards so RemoveAt does
        /// not skip the element after a removed one. An entry is dropped once its end time has
        /// passed. The notice and sound come only if the setting is on and the player is alive, but
        /// the entry is removed either way, so a cooldown that ends while the player is dead is
        /// never announced later.
        /// </summary>
        public static void Atualizar(Player jogador)
        {
            if (esperando.Count == 0) return;
            for (int i = esperando.Count - 1; i >= 0; i--)
            {
                string c = esperando[i];
                float t;
                if (fim.TryGetValue(c, out t) && Time.time < t) continue;
                esperando.RemoveAt(i);
                if (AnelMagoPlugin.AvisoPronto.Value && !jogador.IsDead())
                {
                    jogador.Message(MessageHud.MessageType.TopLeft, AnelTextos.NomeDaHabilidade(c) + " pronta (" + AnelTextos.NomeDoAnel(c) + ")");
                    Sons.Tocar(jogador, "Pronto");
                }
            }
        }
    }

    /// <summary>
    /// State of the Mago buff, shared by the update and eitr patches. FimDoBuff is a Time.time
    /// deadline and Ativo is true only before it, so zero, the starting and ended value, means
    /// inactive. EterGuardado is the eitr captured when the buff starts, written by
    /// Player_RefillEitr_Patch.
    /// </summary>
    public static class EterInfinito
    {
        public static float FimDoBuff = 0f;
        public static float EterGuardado = 0f;

        public static bool Ativo { get { return Time.time < FimDoBuff; } }

        /// <summary>
        /// Ends the buff at once by moving the deadline to zero, which makes Ativo false on the
        /// next read, and asks AnelEfeitos to remove the Mago effect. Player_Update_Patch calls it
        /// when the Mago ring is no longer equipped mid-buff.
        /// </summary>
        public static void Encerrar(Player jogador)
        {
            FimDoBuff = 0f;
            AnelEfeitos.Remover(jogador, "Mago");
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class Player_Update_Patch
    {
        /// <summary>
        /// Runs after every Player.Update but acts only for the local player. The cooldown notices
        /// and the wrong-ring cleanup come before the dead, chat and menu checks, so they keep
        /// running while the player is dead or a menu is open. The key is read only after those
        /// checks.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            Recargas.Atualizar(__instance);

            // segurança: tira os status das habilidades se você não estiver usando o anel certo (troca de anel no meio)
            if (EterInfinito.Ativo || Dash.EfeitoAtivo || Assassino.Ligado || Tank.Ligado || Berserk.Ligado)
            {
                // The equipped class is looked up only when some effect is running. A null result,
                // meaning no ring, differs from every class name, so it ends every running effect.
                string equipada = AnelEstado.ClasseEquipada(__instance);
                if (EterInfinito.Ativo && equipada != "Mago") EterInfinito.Encerrar(__instance);
                if (Dash.EfeitoAtivo && equipada != "Arqueiro") Dash.Encerrar(__instance);
                if (Assassino.Ligado && equipada != "Assassino") Assassino.Encerrar(__instance);
                if (Tank.Ligado && equipada != "Tank") Tank.Encerrar(__instance);
                if (Berserk.Ligado && equipada != "Guerreiro") Berserk.Encerrar(__instance);
            }

            if (__instance.IsDead()) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) return;
            // GetKeyDown is true only on the frame the key goes down, so holding the key fires the
            // ability once.
            if (!Input.GetKeyDown(AnelMagoPlugin.Tecla.Value)) return;

            string atual = AnelEstado.ClasseEquipada(__instance);
            if (atual == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "Anel não equipado");
                return;
            }

            // Dispatch is by the exact string ClasseEquipada returns; any other class name gets
            // the not-yet-available message.
            switch (atual)
            {
                case "Mago":
                    UsarMago(__instance);
                    break;
                case "Arqueiro":
                    Dash.Usar(__instance);
                    break;
                case "Assassino":
                    Assassino.Usar(__instance);
                    break;
                case "Tank":
                    Tank.Usar(__instance);
                    break;
                case "Guerreiro":
                    Berserk.Usar(__instance);
                    break;
                default:
                    __instance.Message(MessageHud.MessageType.Center, "A habilidade do " + atual + " ainda não existe");
                    break;
            }
        }

        /// <summary>
        /// The cooldown starts at the same moment as the buff, so with the defaults (30 s cooldown,
        /// 5 s duration) the ability is ready 25 s after the buff ends. Setting FimDoBuff is what
        /// switches on the eitr and damage patches.
        /// </summary>
        private static void UsarMago(Player jogador)
        {
            if (!Recargas.Tentar(jogador, "Mago", AnelMagoPlugin.Recarga.Value)) return;
            EterInfinito.FimDoBuff = Time.time + AnelMagoPlugin.Duracao.Value;
            AnelEfeitos.Aplicar(jogador, "Mago");
            Sons.Tocar(jogador, "Mago", AnelItens.Cor("Mago"));
        }
    }

    // Mago: o dano das magias (Magia Elemental e Magia de Sangue) é multiplicado durante o éter infinito
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_MagoDano_Patch
    {
        /// <summary>
        /// Lazy cache of the two magic skill types, filled on the first EhMagia call.
        /// </summary>
        private static bool iniciou = false;
        /// <summary>
        /// Makes the damage log line appear once per session.
        /// </summary>
        private static bool avisou = false;
        private static bool temElemental = false;
        private static bool temSangue = false;
        private static Skills.SkillType elemental;
        private static Skills.SkillType sangue;

        /// <summary>
        /// Resolves ElementalMagic and BloodMagic by name only once. If Skills.SkillType has no
        /// member with one of those names, that flag stays false and that kind never counts as
        /// magic, instead of the lookup failing.
        /// </summary>
        public static bool EhMagia(Skills.SkillType tipo)
        {
            if (!iniciou)
            {
                iniciou = true;
                temElemental = Enum.TryParse("ElementalMagic", out elemental);
                temSangue = Enum.TryParse("BloodMagic", out sangue);
            }
            return (temElemental && tipo == elemental) || (temSangue && tipo == sangue);
        }

        /// <summary>
        /// Only hits the local player deals to another character during the buff, using a skill
        /// EhMagia accepts, are scaled. As a prefix it changes every damage type in the HitData
        /// before the game applies it; with the default multiplier of 2, a 40-damage hit becomes
        /// 80.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!EterInfinito.Ativo || hit == null) return;
            Player eu = Player.m_localPlayer;
            if (eu == null || __instance == eu) return;
            if (hit.GetAttacker() != eu) return;
            if (!EhMagia(hit.m_skill)) return;
            hit.m_damage.Modify(AnelMagoPlugin.MagoMultiplicadorDano.Value);
            if (!avisou)
            {
                avisou = true;
                AnelMagoPlugin.Log.LogInfo("Mago: primeira magia com dano x" + AnelMagoPlugin.MagoMultiplicadorDano.Value.ToString("0.##"));
            }
        }
    }

    // com o mago, usar a magia não gasta éter
    [HarmonyPatch(typeof(Player), "HaveEitr")]
    public static class Player_HaveEitr_Patch
    {
        /// <summary>
        /// Makes every eitr check of the local player pass while the buff is active, so spells can
        /// be cast even with an empty bar.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && EterInfinito.Ativo) __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "UseEitr")]
    public static class Player_UseEitr_Patch
    {
        /// <summary>
        /// Returning false skips Player.UseEitr entirely, so no eitr is subtracted during the buff;
        /// other players, and the local player outside the buff, run the original.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && EterInfinito.Ativo) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class Player_RefillEitr_Patch
    {
        /// <summary>
        /// Records whether an earlier frame already saw the buff active, so the first active frame
        /// can be detected; it is reset once the buff is inactive, so each new buff captures a
        /// fresh value.
        /// </summary>
        private static bool estavaAtivo = false;

        /// <summary>
        /// ___m_eitr is Harmony's reference to the private m_eitr field, so writing it changes the
        /// player's eitr. On the first active frame the current value is saved. After that any drop
        /// below it is raised back each frame, while gains are kept: saved 80, a fall to 65 becomes
        /// 80, a rise to 90 then a fall to 85 stays at 85.
        /// </summary>
        private static void Postfix(Player __instance, ref float ___m_eitr)
        {
            if (__instance != Player.m_localPlayer) return;
            if (EterInfinito.Ativo)
            {
                if (!estavaAtivo)
                {
                    estavaAtivo = true;
                    EterInfinito.EterGuardado = ___m_eitr;
                }
                if (___m_eitr < EterInfinito.EterGuardado) ___m_eitr = EterInfinito.EterGuardado;
            }
            else
            {
                estavaAtivo = false;
            }
        }
    }
}
