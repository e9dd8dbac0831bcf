/*
 * Calls the private static Mtp.BuscarEn and Ventana.EsEvolution13PorMtp through reflection. In
 * place of real device storage, BuscarEn receives a CarpetaFalsa that wraps a temporary folder.
 * The test builds storage holding two programs and a folder without sys.txt, then checks the
 * ProgramaMtp entries that BuscarEn appends to the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvvoMex.Stubs;
using Xunit;

namespace EvvoMex.Tests
{
    // Android por cable: Mtp.BuscarEn (lo primero después del Shell) sobre el aparato de
    // stubs/ShellFalso.cs, montado en una carpeta temporal.
    public class MtpTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "evvomex-mtp-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        void Fichero(string rel)
        {
            string f = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "x");
        }

        static List<ProgramaMtp> BuscarEn(string almacen)
        {
            var fuera = new List<ProgramaMtp>();
            // BuscarEn returns nothing; its results go into the list passed as its third argument.
            // If the private method is renamed, GetMethod returns null and Invoke throws.
            typeof(Mtp).GetMethod("BuscarEn", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "Galaxy", new CarpetaFalsa(almacen), fuera });
            return fuera;
        }

        static bool EsEvolution13(List<ProgramaMtp> lista)
        {
            return (bool)typeof(Ventana).GetMethod("EsEvolution13PorMtp", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { lista });
        }

        [Fact]
        public void BuscarEnLeeLosProgramasDelAparatoYElLunaLoDescarta()
        {
            Fichero("Interno/iGO_Israel/sys.txt");
            Fichero("Interno/iGO_Israel/content/map/ES_HERE_2025.Q4_Spain.fbl");
            Fichero("Interno/iGO_Israel/content/map/FR_HERE_2026.Q1_France.fbl");
            Directory.CreateDirectory(Path.Combine(dir, "Interno/iGO_Israel/content/map/sub"));   // no es un mapa
            Fichero("Interno/iGO_Luna/sys.txt");
            Fichero("Interno/iGO_Luna/content/mg/baseline/europa1.dat");
            Fichero("Interno/iGO_Luna/content/mg/baseline/europa2.dat");
            Fichero("Interno/Navitel/content/mapa.nm7");                                           // sin sys.txt: no es un programa
            string almacen = Path.Combine(dir, "Interno");

            var ps = BuscarEn(almacen);

            // Two entries, because Navitel has no sys.txt.
            Assert.Equal(2, ps.Count);
            var israel = ps.Single(p => p.Programa == "iGO_Israel");
            Assert.Equal("israel", israel.Tipo);
            // The subfolder "sub" is not counted, so Mapas is 2.
            Assert.Equal(2, israel.Mapas);
            // The version comes from the newer map name: 2026.Q1 wins over 2025.Q4.
            Assert.Equal("HERE 2026.Q1", israel.Version);
            var luna = ps.Single(p => p.Programa == "iGO_Luna");
            Assert.Equal("luna", luna.Tipo);
            Assert.Equal(2, luna.Mapas);
            Assert.Equal("no se ha podido obtener la versión (el Luna no la lleva en el nombre de los mapas)", luna.Version);
            Assert.All(ps, p => Assert.Equal("Galaxy", p.Aparato));
            // With Luna in the list the check is false; after Luna is deleted, only Israel remains
            // and the check becomes true.
            Assert.False(EsEvolution13(ps));

            Directory.Delete(Path.Combine(almacen, "iGO_Luna"), true);
            Assert.True(EsEvolution13(BuscarEn(almacen)));
        }
    }
}
