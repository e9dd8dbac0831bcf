/*
 * Small rules used by the command-line modes and by the texts shown to the customer: reading
 * switches, writing sizes and map versions, and turning exceptions into messages.
 */
using System;
using System.Net;
using Xunit;

namespace EvvoMex.Tests
{
    // Reglas pequeñas en las que se apoyan los modos de línea de órdenes y los textos al cliente.
    public class ReglasTests
    {
        [Fact]
        public void Opciones_LeeCadaInterruptorSinMirarMayusculas()
        {
            // Mixed case is accepted, a value keeps everything after the first colon (E:\gps keeps
            // its own colon), and an unknown switch is ignored without an error.
            var o = Opciones.Leer(new[] { "/AUTO", "/carpeta:E:\\gps", "/Tarjeta:F:\\", "/montaje:interna", "/completo",
                "/sinmapas", "/tomtom", "/save", "/radares", "/voces", "/phoneme", "/entarjeta", "/quitarsobrantes",
                "/sincopiamapas", "/cablemtp", "/loquesea:1" });
            Assert.True(o.Auto && o.Completo && o.SinMapas && o.TomTom && o.Save && o.Radares && o.Voces && o.Phoneme
                && o.EnTarjeta && o.QuitarSobrantes && o.SinCopiaMapas && o.CableMtp);
            Assert.Equal("E:\\gps", o.Carpeta);
            Assert.Equal("F:\\", o.Tarjeta);
            Assert.Equal("interna", o.Montaje);
            Assert.False(o.Poi);

            // With no arguments, the flags are false, the text values are null, and the lists are
            // empty rather than null.
            var nada = Opciones.Leer(new string[0]);
            Assert.False(nada.Auto || nada.Completo || nada.CableMtp);
            Assert.Null(nada.Carpeta);
            Assert.Null(nada.Montaje);
            Assert.Empty(nada.Zonas);
            Assert.Empty(nada.QuitarZonas);
            Assert.Empty(nada.PoiElegido);
        }

        [Fact]
        public void Opciones_SoloAlgo_NuloVacioOLista()
        {
            var o = Opciones.Leer(new[] { "/soloradares", "/solosave:iGO8, X-14 A" });
            Assert.Equal("", o.SoloRadares);          // todos los programas
            Assert.Equal("iGO8, X-14 A", o.SoloSave);  // la lista la parte EmpezarAuto
            Assert.Null(o.SoloPoi);                    // no se ha pedido
            // A switch with a colon but no value still yields an empty string, the same as one
            // with no colon.
            Assert.Equal("", Opciones.Leer(new[] { "/solopoi:" }).SoloPoi);
        }

        [Fact]
        public void Opciones_PoiYZonas()
        {
            var o = Opciones.Leer(new[] { "/poi:iGO8=camion,Primo=no", "/zonas:1-espana, 3-italia", "/quitarzonas:6-norte" });
            Assert.True(o.Poi);
            // The key was written as iGO8 and is found as IGO8, so the choices are looked up
            // ignoring case.
            Assert.Equal("camion", o.PoiElegido["IGO8"]);
            Assert.Equal("no", o.PoiElegido["Primo"]);
            // The list is split on commas, with the spaces around each item removed.
            Assert.Equal(new[] { "1-espana", "3-italia" }, o.Zonas);
            Assert.Equal(new[] { "6-norte" }, o.QuitarZonas);

            var solo = Opciones.Leer(new[] { "/poi" });
            Assert.True(solo.Poi);
            Assert.Empty(solo.PoiElegido);
        }

        [Theory]
        [InlineData(0L, "0 bytes")]
        [InlineData(1023L, "1023 bytes")]
        [InlineData(1024L, "1 KB")]
        [InlineData(870400L, "850 KB")]
        [InlineData(1048575L, "1 MB")]       // 1023,999 KB ya se lee como 1 MB
        [InlineData(1572864L, "1,5 MB")]
        [InlineData(3435973837L, "3,2 GB")]
        public void Tam_ConComaYUnidadQueToca(long bytes, string texto)
        {
            // Units of 1024 with at most one decimal after a comma, dropped when it is zero. For
            // example, 870400 / 1024 = 850 gives "850 KB", and 3435973837 / 1024³ ≈ 3.2000 gives
            // "3,2 GB".
            Assert.Equal(texto, Util.Tam(bytes));
        }

        [Fact]
        public void Versiones_SinMarcaYComoLasLeeElCliente()
        {
            // The leading brand word is dropped, while a trailing letter and a quarter mark are
            // kept.
            Assert.Equal("2026.06", Util.SinMarca("HERE 2026.06"));
            Assert.Equal("2026.08E", Util.SinMarca("TomTom 2026.08E"));
            Assert.Equal("2026.Q1", Util.SinMarca("2026.Q1"));
            Assert.Equal("junio 2026", Util.VersionBonita("HERE 2026.06"));
            Assert.Equal("agosto 2026", Util.VersionBonita("TomTom 2026.08E"));
            Assert.Equal("1er trimestre 2026", Util.VersionBonita("2026.Q1"));
            // A version the rules do not recognise is returned unchanged, and null becomes an
            // empty string.
            Assert.Equal("NQ 2019.13", Util.VersionBonita("NQ 2019.13"));
            Assert.Equal("", Util.VersionBonita(null));
        }

        [Fact]
        public void Amigable_CanceladoYSinConexion()
        {
            Assert.Equal("Actualización cancelada. No se ha tocado nada del GPS.",
                Mensajes.Amigable(new AggregateException(new OperationCanceledException())));
            Assert.StartsWith("SIN CONEXIÓN CON EL SERVIDOR", Mensajes.Amigable(new WebException("timeout")));
            // The message of a Definitivo is passed through unchanged.
            Assert.Equal("Otra cosa", Mensajes.Amigable(new Definitivo("Otra cosa")));
        }
    }
}
