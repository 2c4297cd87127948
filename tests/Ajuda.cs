using System.Diagnostics;
using System.IO;
using System.Linq;
using AnelMago;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's state belong to the whole process: one game, tests in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnelMago.Tests
{
    // The game loaded once, as the start loads it, with one setting written in the config file first.
    static class J
    {
        public const string Cfg = "BepInEx/config/seunome.valheim.anelmago.cfg";
        public static readonly string Inicio;

        static J()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(Cfg, "[Anel]\nTrocaDeAnelSegundos = 4\n");
            var saida = new StringWriter();
            var antes = System.Console.Out;
            System.Console.SetOut(saida);
            Jogo.Carregar(typeof(AnelMagoPlugin).Assembly);
            System.Console.SetOut(antes);
            Inicio = saida.ToString();
        }

        public static Player Eu => Player.m_localPlayer;

        public static string X(string comando) => Jogo.Executar(comando);

        public static ItemDrop.ItemData Item(string prefab) =>
            Eu.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

        // Takes off the worn ring, lets every cooldown and effect run out, and wears the class's ring.
        public static void Vestir(string classe)
        {
            Tirar();
            X("esperar 60");
            Eu.SetHealth(100f);
            Eu.transform.position = Vector3.zero;
            X("olhar 0");
            foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer())) Object.Destroy(c.gameObject);
            if (classe == null) return;
            if (Item("Anel" + classe) == null) X("criar Anel" + classe);
            Assert.Contains("equipado", X("usar Anel" + classe));
        }

        public static void Tirar()
        {
            foreach (var item in Eu.GetInventory().GetAllItems().Where(AnelEstado.Equipado).ToList())
                X("usar " + item.m_dropPrefab.name);
        }

        // The start as a user runs it, in a folder of its own with the given config file.
        public static string Partida(string cfg, string comandos)
        {
            var pasta = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(pasta, "BepInEx/config"));
            File.WriteAllText(Path.Combine(pasta, Cfg), cfg);
            var dir = System.AppContext.BaseDirectory;
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Jogo.dll") + "\" \"" + Path.Combine(dir, "AnelMago.dll") + "\"")
            {
                WorkingDirectory = pasta,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(info);
            p.StandardInput.Write(comandos + "\nsair\n");
            p.StandardInput.Close();
            var texto = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return texto;
        }
    }
}
