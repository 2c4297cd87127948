/*
 * Drives the running game through the plug-in's test console, one test per ring job, and checks
 * the outcome in console replies, the load log, the written config and live game objects. X sends
 * one command and returns its reply, Vestir sets which ring is worn, and Partida runs a script
 * under a given config text. Time moves only through 'esperar', so cooldowns, the ring swap wait
 * and ability durations are traced in seconds. Settings edited mid-test are reset in finally
 * blocks because later tests read them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AnelMago;
using UnityEngine;
using Xunit;
using static AnelMago.Tests.J;

namespace AnelMago.Tests
{
    // One test a job, acting as the player would on the game that loaded the plug-in.
    public class Trabalhos
    {
        /// <summary>
        /// Finds the first live creature with that prefab name; First throws if none exists, which
        /// fails the test.
        /// </summary>
        static Character Criatura(string nome) =>
            Character.GetAllCharacters().First(c => Utils.GetPrefabName(c.gameObject) == nome);

        static bool Efeito(Character c, int hash) => c.GetSEMan().HaveStatusEffect(hash);

        [Fact]
        public void Inicio_aplica_os_remendos_e_escreve_a_config()
        {
            // The load log must show 22 successful patches, and the config must hold 66 set
            // values, counted as non-comment lines with ' = '; TrocaDeAnelSegundos at 4 is the
            // swap wait traced in the equip test.
            Assert.Equal(22, Regex.Matches(Inicio, @"\[Info   : Anéis Rúnicos\] Remendo OK: ").Count);
            Assert.Contains("[Info   : Anéis Rúnicos] Anéis Rúnicos carregado!", Inicio);
            var linhas = File.ReadAllLines(Cfg);
            Assert.Equal(66, linhas.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("TrocaDeAnelSegundos = 4", linhas);
            Assert.Equal(4f, AnelMagoPlugin.TrocaSegundos.Value);
        }

        [Fact]
        public void Aneis_tem_nome_descricao_icone_modelo_efeito_e_receita_so_na_forja()
        {
            foreach (var classe in AnelItens.NomesDasClasses)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("Anel" + classe);
                var s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(AnelTextos.NomeDoAnel(classe), s.m_name);
                Assert.Equal(AnelTextos.Descricao(classe), s.m_description);
                Assert.Equal(1, s.m_maxStackSize);
                // Icons are 128×128 with transparent corners, and the pixel at row 37, column 71
                // must lie within 0.02 in hue of the class colour, so each ring icon is tinted by
                // class.
                var icone = s.m_icons[0].texture;
                var pixels = icone.GetPixels();
                Assert.Equal((128, 128), (icone.width, icone.height));
                Assert.Equal(0f, pixels[0].a);
                Assert.Equal(0f, pixels[128 * 128 - 1].a);
                Color.RGBToHSV(pixels[37 * 128 + 71], out var matiz, out _, out _);
                Color.RGBToHSV(AnelItens.Cor(classe), out var esperado, out _, out _);
                Assert.InRange(matiz, esperado - 0.02f, esperado + 0.02f);
                Assert.Equal("AnelMago_anel", prefab.GetComponentsInChildren<MeshFilter>(true).Single().sharedMesh.name);
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(AnelEfeitos.Hash(classe)));
            }
            Assert.NotNull(ObjectDB.instance.GetStatusEffect(AnelEfeitos.HashFraqueza));
            // No recipe is registered by default; the description reads Recarga live, so 12 shows
            // at once, and 30 is put back afterwards.
            Assert.Empty(ObjectDB.instance.m_recipes);
            AnelMagoPlugin.Recarga.Value = 12f;
            Assert.Contains("Recarga: 12s", AnelTextos.Descricao("Mago"));
            AnelMagoPlugin.Recarga.Value = 30f;

            // With ReceitasNaForja on, after creating 2 Bronze, a Ruby and 10 Feathers, the forge
            // crafts AnelArqueiro and it lands in slot (0,0).
            var forja = Partida("[Anel]\nReceitasNaForja = true\n",
                "criar Bronze 2\ncriar Ruby\ncriar Feathers 10\nfabricar AnelArqueiro\ninventario");
            Assert.Contains("AnelArqueiro fabricado na forja", forja);
            Assert.Matches(@"\(0,0\) Anel do Arqueiro x1\s", forja);
        }

        [Fact]
        public void Anel_veste_por_clique_direito_um_por_vez_com_espera_na_troca()
        {
            Vestir("Mago");
            Assert.True(AnelEstado.Equipado(Item("AnelMago")));
            if (Item("AnelTank") == null) X("criar AnelTank");
            // Only one ring is worn at a time: another must wait until the first is taken off.
            Assert.Contains("[Centro] Desequipe o Anel do Mago antes de equipar outro", X("usar AnelTank"));
            Assert.Contains("[Centro] Anel do Mago desequipado", X("usar AnelMago"));
            // Taking a ring off starts the 4 s swap wait: after 1 s the message asks for 3 more,
            // and after those 3 the Tank ring goes on.
            X("esperar 1");
            Assert.Contains("[Centro] Aguarde 3s para equipar um anel", X("usar AnelTank"));
            X("esperar 3");
            Assert.Contains("[Centro] Anel do Tank equipado", X("usar AnelTank"));
            // Takes the Tank ring off again; with ModoTeste on, the Mago ring goes on at once,
            // with no swap wait.
            X("usar AnelTank");
            AnelMagoPlugin.ModoTeste.Value = true;
            try { Assert.Contains("[Centro] Anel do Mago equipado", X("usar AnelMago")); }
            finally { AnelMagoPlugin.ModoTeste.Value = false; }
        }

        [Fact]
        public void Moldura_do_anel_vestido_aparece_no_inventario()
        {
            Vestir("Arqueiro");
            // A worn ring is marked '[equipado]' in the inventory listing, and the mark goes when
            // it is taken off.
            Assert.Matches(@"Anel do Arqueiro x1 \[equipado\]", X("inventario"));
            X("usar AnelArqueiro");
            Assert.Matches(@"Anel do Arqueiro x1\s", X("inventario"));
        }

        [Fact]
        public void Tecla_sem_anel_em_recarga_e_aviso_de_pronta()
        {
            Vestir(null);
            Assert.Contains("[Centro] Anel não equipado", X("tecla Q"));
            Vestir("Mago");
            X("tecla Q");
            // Cooldown is 30 s, the Recarga value reset above, shown rounded up: 30 - 2.65 = 27.35
            // reads as 28.
            X("esperar 2.65");
            Assert.Contains("[Centro] Em recarga: 28s", X("tecla Q"));
            // 2.65 + 27.5 = 30.15 s crosses the end of the cooldown, so the ready notice shows
            // exactly once, and the next 5 s add no repeat.
            var espera = X("esperar 27.5");
            Assert.Single(Regex.Matches(espera, @"\[Canto\] Éter infinito pronta \(Anel do Mago\)"));
            Assert.DoesNotContain("pronta", X("esperar 5"));
        }

        [Fact]
        public void Mago_magias_sem_eter_habilidades_e_dano_maiores()
        {
            Vestir("Mago");
            X("criar Eikthyr");
            Eu.m_eitr = 20f;
            X("tecla Q");
            // While Éter infinito is active, a 50-eitr spell leaves eitr at 20, and eitr drained
            // to 5 is back at 20 after one short wait.
            Assert.Contains("éter 20", X("magia 50"));
            Eu.m_eitr = 5f;
            X("esperar 0.05");
            Assert.Equal(20f, Eu.m_eitr);
            // Both magic skills read 40 while active and 10 afterwards; magic damage doubles from
            // 10 to 20, while sword damage stays 10.
            Assert.Equal(40f, Eu.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic));
            Assert.Equal(40f, Eu.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic));
            Assert.Contains("dano 20,", X("atacar Eikthyr 10 BloodMagic"));
            Assert.Contains("dano 10,", X("atacar Eikthyr 10 Swords"));
            // Five seconds later the ability has ended: spells need eitr again and magic damage is
            // back to 10.
            X("esperar 5");
            Assert.Contains("éter insuficiente", X("magia 50"));
            Assert.Equal(10f, Eu.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic));
            Assert.Contains("dano 10,", X("atacar Eikthyr 10 ElementalMagic"));
        }

        [Fact]
        public void Arqueiro_dash_imunidade_dano_e_arco()
        {
            Vestir("Arqueiro");
            X("olhar 90");
            X("teto 3");
            X("tecla Q");
            // Facing 90 under a ceiling at 3, the dash carries the player to x 12 at a height of
            // 0.1.
            Assert.Equal("(12, 0.1, 0)", Eu.transform.position.ToString());
            X("criar Eikthyr");
            // During the dash effect, incoming damage is 0 and an outgoing 10 becomes 20.
            Assert.Contains("dano 0,", X("apanhar 10"));
            Assert.Contains("dano 20,", X("atacar Eikthyr 10"));
            if (Item("Bow") == null) X("criar Bow");
            X("usar Bow");
            // Immunity is over by the next hit, while the bow draw still shows 1.5 s at animator
            // speed 1.5; 10 s later both read 1.
            Assert.Contains("carga 1.5 s, animador 1.5", X("puxar 1"));
            Assert.Contains("dano 10,", X("apanhar 10"));
            X("esperar 10");
            Assert.Contains("carga 1 s, animador 1", X("puxar 1"));
            // With a wall placed by 'parede 6', the second dash from x 12 stops at 17.2 instead of
            // running its full length.
            X("parede 6");
            X("tecla Q");
            Assert.Equal("(17.2, 0.1, 0)", Eu.transform.position.ToString());
        }

        [Fact]
        public void Assassino_invisivel_ate_o_golpe_furtivo_ou_o_fim()
        {
            Vestir("Assassino");
            if (Item("KnifeFlint") == null) X("criar KnifeFlint");
            X("usar KnifeFlint");
            X("criar Eikthyr");
            X("apanhar 1");
            var ai = Criatura("Eikthyr").GetComponent<MonsterAI>();
            // A hit makes Eikthyr target the player; going invisible clears that target and sets
            // speed to 7 × 1.15 and alpha to 0.25.
            Assert.Same(Eu, ai.m_targetCreature);
            X("tecla Q");
            Assert.True(Eu.m_ghostMode);
            Assert.Null(ai.m_targetCreature);
            Assert.Equal(7f * 1.15f, Eu.m_speed, 3);
            Assert.Contains("alfa 0.25/0.25", X("estado"));
            // The first strike while invisible deals 30, three times 10, and ends the invisibility
            // at once: speed is back to 7, alpha to 1, and the next strike deals 10.
            Assert.Contains("dano 30,", X("atacar Eikthyr 10"));
            Assert.False(Eu.m_ghostMode);
            Assert.Equal(7f, Eu.m_speed);
            Assert.Contains("alfa 1/1", X("estado"));
            Assert.Contains("dano 10,", X("atacar Eikthyr 10"));
            // After the 30 s cooldown, invisibility left alone lasts 15 s: still on at 14.9, off
            // at 15.1 with speed restored.
            X("esperar 30");
            X("tecla Q");
            X("esperar 14.9");
            Assert.True(Eu.m_ghostMode);
            X("esperar 0.2");
            Assert.False(Eu.m_ghostMode);
            Assert.Equal(7f, Eu.m_speed);
        }

        [Fact]
        public void Tank_provoca_enfraquece_e_reduz_o_dano()
        {
            Vestir("Tank");
            X("criar Greydwarf");
            X("criar Wolf 5");
            X("criar Eikthyr 30");
            X("tecla Q");
            var inimigo = Criatura("Greydwarf");
            var ai = inimigo.GetComponent<MonsterAI>();
            Assert.Same(Eu, ai.m_targetCreature);
            Assert.True(ai.IsAlerted());
            // After the taunt only the Greydwarf targets the player and is alerted; the Wolf is
            // neither taunted nor weakened, and Eikthyr is not taunted.
            Assert.Null(Criatura("Wolf").GetComponent<MonsterAI>().m_targetCreature);
            Assert.False(Efeito(Criatura("Wolf"), AnelEfeitos.HashFraqueza));
            Assert.Null(Criatura("Eikthyr").GetComponent<MonsterAI>().m_targetCreature);
            // The weakened Greydwarf takes 15 from a hit of 10, and the player takes 7 from 10,
            // the 0.3 base reduction.
            Assert.Contains("dano 15,", X("atacar Greydwarf 10"));
            Assert.Contains("dano 7,", X("apanhar 10"));
            Eu.SetHealth(20f);
            X("esperar 0.05");
            // At 20 health the reduction grows, so 10 becomes 4, and speed is 7 × 0.9 = 6.3 while
            // the ability lasts.
            Assert.Contains("dano 4,", X("apanhar 10"));
            Assert.Equal(6.3f, Eu.m_speed, 3);
            // After 20 s the speed change, the weakness and both damage changes are gone.
            X("esperar 20");
            Assert.Equal(7f, Eu.m_speed);
            Assert.False(Efeito(inimigo, AnelEfeitos.HashFraqueza));
            Assert.Contains("dano 10,", X("atacar Greydwarf 10"));
            Assert.Contains("dano 10,", X("apanhar 10"));
        }

        [Fact]
        public void Guerreiro_berserk_custa_vida_e_cresce_com_a_vida_perdida()
        {
            Vestir("Guerreiro");
            X("criar Eikthyr");
            X("tecla Q");
            // Berserk costs half of health, 100 to 50; by the bonus curve at 50 health, 0.25 + 0.5
            // × 0.5 = 0.5, a hit of 10 deals 15, and the animator runs at 1.15.
            Assert.Equal(50f, Eu.GetHealth());
            Assert.Contains("dano 15,", X("atacar Eikthyr 10"));
            Assert.Equal(1.15f, Eu.m_animator.speed);
            Eu.SetHealth(10f);
            // At 10 health the bonus is 0.25 + 0.5 × 0.9 = 0.7, so 17; incoming 10 becomes 12, and
            // speed is 7 × 1.1 = 7.7.
            Assert.Contains("dano 17,", X("atacar Eikthyr 10"));
            Assert.Contains("dano 12,", X("apanhar 10"));
            Assert.Equal(7.7f, Eu.m_speed, 3);
            // Reaching 0 health ends berserk and restores both speed and animator speed.
            Eu.SetHealth(0f);
            X("esperar 0.05");
            Assert.False(Berserk.Ligado);
            Assert.Equal(7f, Eu.m_speed);
            Assert.Equal(1f, Eu.m_animator.speed);
            Eu.SetHealth(100f);
            // After the 60 s cooldown, a new berserk ends on its own by 15.1 s, and incoming
            // damage is normal again.
            X("esperar 60");
            X("tecla Q");
            X("esperar 15.1");
            Assert.False(Berserk.Ligado);
            Assert.Contains("dano 10,", X("apanhar 10"));
        }

        [Fact]
        public void Tirar_o_anel_acaba_a_habilidade_dele()
        {
            // For every class, taking the ring off mid-ability must end its status effect and
            // every ability flag and bring speed back to 7.
            foreach (var classe in AnelItens.NomesDasClasses)
            {
                Vestir(classe);
                X("tecla Q");
                Assert.True(Efeito(Eu, AnelEfeitos.Hash(classe)), classe);
                X("usar Anel" + classe);
                X("esperar 0.05");
                Assert.False(Efeito(Eu, AnelEfeitos.Hash(classe)), classe);
                Assert.False(EterInfinito.Ativo || Dash.EfeitoAtivo || Assassino.Ligado || Tank.Ligado || Berserk.Ligado, classe);
                Assert.Equal(7f, Eu.m_speed);
            }
        }

        /// <summary>
        /// Creates a creature and kills it, returning the kill reply with its drop list.
        /// </summary>
        static string Morte(string criatura)
        {
            X("criar " + criatura);
            return X("matar " + criatura);
        }

        [Fact]
        public void Bosses_dropam_um_anel_na_chance_da_ordem()
        {
            Vestir(null);
            var p = AnelMagoPlugin.DropPrimeiroBoss;
            var a = AnelMagoPlugin.DropAumento;
            try
            {
                // Chance 0 for the first boss and +100 per step: Eikthyr, first in the order,
                // never drops a ring, while gd_king, at a later position, always does, listed
                // after its Ruby.
                p.Value = 0f;
                a.Value = 100f;
                Assert.DoesNotContain("Anel", Morte("Eikthyr"));
                Assert.Matches(@"drops: Ruby x1, Anel\w+ x1", Morte("gd_king"));
                Assert.Contains("Anel", Morte("FrozenKing_p3"));
                Assert.DoesNotContain("Anel", Morte("Greydwarf"));
                // A Dragon whose own drop table is emptied drops nothing, not even a ring.
                X("criar Dragon");
                Criatura("Dragon").GetComponent<CharacterDrop>().m_drops.Clear();
                Assert.Contains("Dragon morreu; drops: nenhum", X("matar Dragon"));
                // With DropLigado off, gd_king drops no ring even at a 100% chance.
                AnelMagoPlugin.DropLigado.Value = false;
                Assert.DoesNotContain("Anel", Morte("gd_king"));
            }
            finally
            {
                p.Value = 2f;
                a.Value = 2f;
                AnelMagoPlugin.DropLigado.Value = true;
            }
        }

        [Fact]
        public void Criaturas_da_lista_dropam_o_anel_da_classe()
        {
            Vestir(null);
            var chance = AnelMagoPlugin.DropMobsChance;
            var lista = AnelMagoPlugin.DropMobs;
            var primeiro = AnelMagoPlugin.DropPrimeiroBoss;
            try
            {
                // At 100% each listed creature drops its class's ring, by the list the finally
                // block restores.
                chance.Value = 100f;
                primeiro.Value = 100f;
                Assert.Contains("AnelAssassino x1", Morte("Ghost"));
                Assert.Contains("AnelTank x1", Morte("StoneGolem"));
                // A class with no ring item logs a warning and drops nothing; Eikthyr listed as a
                // mob at 0% drops no ring, even with the first-boss chance at 100.
                lista.Value = "Ghost:Bruxo,Eikthyr:Mago";
                var bruxo = Morte("Ghost");
                Assert.Contains("[Warning: Anéis Rúnicos] Drop: anel da classe 'Bruxo' nao encontrado", bruxo);
                Assert.DoesNotContain("Anel", bruxo);
                chance.Value = 0f;
                Assert.DoesNotContain("Anel", Morte("Eikthyr"));
            }
            finally
            {
                chance.Value = 0.1f;
                primeiro.Value = 2f;
                lista.Value = "Ghost:Assassino,StoneGolem:Tank,GoblinBrute:Guerreiro,Charred_Archer:Arqueiro,Charred_Mage:Mago";
            }
        }

        [Fact]
        public void Sons_e_visuais_aparecem_no_lugar_e_somem_depois()
        {
            Vestir("Mago");
            X("tecla Q");
            var estado = X("estado");
            // The Mago cast plays its sound at (0, 0, 0) and its tinted visual one unit up, with
            // no lightning sound, and all of them are gone after 15.1 s.
            Assert.Contains("efeito sfx_stafffrostorbs_cast(Clone) em (0, 0, 0)", estado);
            Assert.DoesNotContain("sfx_weapons_lightning_enable", estado);
            Assert.Contains("efeito vfx_Potion_eitr_minor(Clone) em (0, 1, 0) cor RGBA(0.20, 0.57, 1.00, 1.00)", estado);
            X("esperar 15.1");
            Assert.DoesNotContain("efeito", X("estado"));

            // With both Sons and Visuais switched off, the ring still equips but no effect is
            // shown.
            var desligados = Partida("[Sons]\nLigado = false\n[Visuais]\nLigado = false\n",
                "criar AnelTank\nusar AnelTank\ntecla Q\nestado");
            Assert.Contains("[Centro] Anel do Tank equipado", desligados);
            Assert.DoesNotContain("efeito ", desligados);
        }

        [Fact]
        public void Vinhetas_preta_invisivel_vermelha_no_berserk()
        {
            Vestir("Assassino");
            X("tecla Q");
            // Invisibility covers the screen with a near-opaque black vignette and berserk with a
            // red one at alpha 0.45, each removed when its 15 s ends.
            Assert.Contains("tela AnelMago_Vinheta RGBA(0.00, 0.00, 0.00, 0.95)", X("estado"));
            X("esperar 15.1");
            Assert.DoesNotContain("tela ", X("estado"));
            Vestir("Guerreiro");
            X("tecla Q");
            Assert.Contains("tela AnelMago_Vinheta RGBA(1.00, 0.00, 0.00, 0.45)", X("estado"));
            X("esperar 15.1");
            Assert.DoesNotContain("tela ", X("estado"));
        }
    }
}
