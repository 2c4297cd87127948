/*
 * Checks the plug-in's pure rules one at a time: drop-list parsing and drop chance, the tank
 * reduction bounds, the berserk damage curve, ring class lookup, and the restore paths of movement
 * and transparency. Every setting a test edits is static and shared, so each one is put back in a
 * finally block.
 */
using System.Linq;
using AnelMago;
using UnityEngine;
using Xunit;
using static AnelMago.Tests.J;

namespace AnelMago.Tests
{
    // The rules the jobs rest on, where a fault would slip past the job tests.
    public class Regras
    {
        [Fact]
        public void Listas_de_bosses_e_de_mobs_e_a_chance()
        {
            Vestir(null);
            var bosses = AnelMagoPlugin.DropBosses.Value;
            var mobs = AnelMagoPlugin.DropMobs.Value;
            try
            {
                // Commas split positions and bars split names that share one position, trimmed and
                // case-insensitive; the empty entry in ',,' still takes a slot, so bonemass is 3.
                AnelMagoPlugin.DropBosses.Value = " Eikthyr ,gd_king| Rei2 ,,bonemass";
                Assert.Equal(0, AnelDrops.OrdemDoBoss("EIKTHYR"));
                Assert.Equal(1, AnelDrops.OrdemDoBoss("rei2"));
                Assert.Equal(3, AnelDrops.OrdemDoBoss("Bonemass"));
                Assert.Equal(-1, AnelDrops.OrdemDoBoss("Dragon"));
                // First match wins, so Ghost gives Tank, not Mago; an entry without a class, or
                // with two colons, gives null.
                AnelMagoPlugin.DropMobs.Value = " ghost : Tank ,Troll,a:b:c,Ghost:Mago";
                Assert.Equal("Tank", AnelDrops.ClasseDoMob("Ghost"));
                Assert.Null(AnelDrops.ClasseDoMob("Troll"));
                Assert.Null(AnelDrops.ClasseDoMob("a"));
                // Chance is the first-boss value plus order times the increase, clamped to 0..100:
                // 90 + 15 = 105 reads as 100, and -50 + 2 × 15 = -20 reads as 0.
                AnelMagoPlugin.DropPrimeiroBoss.Value = 90f;
                AnelMagoPlugin.DropAumento.Value = 15f;
                Assert.Equal(90f, AnelDrops.Chance(0));
                Assert.Equal(100f, AnelDrops.Chance(1));
                AnelMagoPlugin.DropPrimeiroBoss.Value = -50f;
                Assert.Equal(0f, AnelDrops.Chance(2));
            }
            finally
            {
                AnelMagoPlugin.DropBosses.Value = bosses;
                AnelMagoPlugin.DropMobs.Value = mobs;
                AnelMagoPlugin.DropPrimeiroBoss.Value = 2f;
                AnelMagoPlugin.DropAumento.Value = 2f;
            }
        }

        [Fact]
        public void Reducao_do_tank_tem_teto_e_limite()
        {
            Vestir(null);
            var b = AnelMagoPlugin.TankReducaoBase;
            try
            {
                // Reduction stays within 0..0.9: 1.5 reads as 0.9, and -1 as 0.
                b.Value = 1.5f;
                Assert.Equal(0.9f, Tank.Reducao(Eu));
                b.Value = -1f;
                Assert.Equal(0f, Tank.Reducao(Eu));
            }
            finally { b.Value = 0.3f; }
        }

        [Fact]
        public void Bonus_do_berserk_cresce_conforme_a_vida_cai()
        {
            Vestir(null);
            // Bonus is 0.25 plus half the fraction of health lost, with 100 as full: at 25 health
            // 0.25 + 0.5 × 0.75 = 0.625, and at 0 it peaks at 0.75.
            Assert.Equal(0.25f, Berserk.BonusDeDano(Eu));
            Eu.SetHealth(25f);
            Assert.Equal(0.625f, Berserk.BonusDeDano(Eu), 4);
            Eu.SetHealth(0f);
            Assert.Equal(0.75f, Berserk.BonusDeDano(Eu));
            Eu.SetHealth(100f);
        }

        [Fact]
        public void Classe_do_anel_pelo_prefab_ou_pelo_nome()
        {
            ItemDrop.ItemData Dado(string prefab, string nome) =>
                new() { m_dropPrefab = prefab == null ? null : new GameObject(prefab), m_shared = new ItemDrop.SharedData { m_name = nome } };
            // A '(Clone)' suffix is ignored, and a prefab name that is not a class falls back to
            // the item name, as 'Anel' with 'Anel do Mago' does.
            Assert.Equal("Tank", AnelEstado.Classe(Dado("AnelTank(Clone)", "x")));
            Assert.Equal("Mago", AnelEstado.Classe(Dado("Anel", "Anel do Mago")));
            Assert.Equal("Arqueiro", AnelEstado.Classe(Dado(null, "Anel do Arqueiro")));
            Assert.Null(AnelEstado.Classe(Dado("CrownJewel", "Joia da coroa")));
            Assert.Null(AnelEstado.Classe(null));
            Assert.Equal("Anel do Bruxo", AnelTextos.Descricao("Bruxo"));
            Assert.Equal("", AnelTextos.Dica("Bruxo"));
        }

        [Fact]
        public void Movimento_e_transparencia_voltam_ao_original()
        {
            Vestir(null);
            // Applying 2 twice still gives 14, not 28: the factor scales the stored originals,
            // never the current speeds.
            Movimento.Aplicar(Eu, 2f);
            Movimento.Aplicar(Eu, 2f);
            Assert.Equal(14f, Eu.m_speed);
            Assert.Equal(3.2f, Eu.m_walkSpeed);
            Movimento.Restaurar(Eu);
            Assert.Equal((7f, 1.6f, 7f, 2f), (Eu.m_speed, Eu.m_walkSpeed, Eu.m_runSpeed, Eu.m_crouchSpeed));

            var renderers = Eu.GetComponentsInChildren<Renderer>(true);
            var originais = renderers.Select(r => r.sharedMaterial).ToArray();
            // Renderers get copies at alpha 0.4 in queue 3000 while the shared originals keep
            // alpha 1; Restaurar puts those same objects back.
            Transparencia.Aplicar(Eu, 0.4f);
            Assert.All(renderers, r => Assert.Equal((0.4f, 3000), (r.sharedMaterial.color.a, r.sharedMaterial.renderQueue)));
            Assert.All(originais, m => Assert.Equal(1f, m.color.a));
            Transparencia.Restaurar();
            Assert.Equal(originais, renderers.Select(r => r.sharedMaterial));
        }
    }
}
