using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

namespace EvvoMex.Tests
{
    // La comprobación del pedido (api/pedido) contra stubs/servidor.py, que siempre la rechaza.
    public class PedidoTests : IDisposable
    {
        const string Rechazo = "no comprueba pedidos";   // lo que dice el servidor de pruebas
        readonly string tmp = Path.Combine(Path.GetTempPath(), "evvomex-pedido-" + Guid.NewGuid().ToString("N"));
        readonly string guardado = Path.Combine(Registro.Carpeta, "pedido.txt");
        readonly string antes;

        public PedidoTests()
        {
            Directory.CreateDirectory(tmp);
            antes = File.Exists(guardado) ? File.ReadAllText(guardado) : null;   // el de este ordenador, se devuelve al acabar
            File.Delete(guardado);
            Pedido.Proponer(null);
        }
        public void Dispose()
        {
            Pedido.Proponer(null);
            if (antes != null) File.WriteAllText(guardado, antes); else File.Delete(guardado);
            try { Directory.Delete(tmp, true); } catch { }
        }

        static string Stubs([CallerFilePath] string aqui = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(aqui), "..", "..", "stubs"));
        }

        // el servidor de pruebas, como lo arranca PlanTests (EVVOMEX_SERVIDOR queda puesto, también para los hijos)
        static IDisposable Servidor() { var s = new PlanTests.Servidor(); Config.AjustarServidor(); return s; }

        const BindingFlags Suyo = BindingFlags.NonPublic | BindingFlags.Instance;
        static object Campo(Ventana v, string n) { return typeof(Ventana).GetField(n, Suyo).GetValue(v); }
        static string Texto(Ventana v, string n) { return ((Label)Campo(v, n)).Text; }
        // como un clic: fuera del Tick
        static void Llamar(Ventana v, string n, params object[] a) { v.BeginInvoke((MethodInvoker)(() => typeof(Ventana).GetMethod(n, Suyo).Invoke(v, a))); }

        [Fact]
        public void LaVentanaPideElNumeroEnseñaElRechazoYLoVuelveAPedir()
        {
            string gps = Path.Combine(Stubs(), "gps");
            List<string> dialogos = new List<string>(), fin = new List<string>(), log = new List<string>();
            Action<string> oir = l => { lock (log) log.Add(l); };
            Registro.Linea += oir;
            using (Servidor())
            {
                // Mono manda los await de WinForms a un control estático del primer hilo que la tocó
                // (quizá el de otra prueba, ya acabado): que sea este, donde corre la ventana.
                new WindowsFormsSynchronizationContext();
                var aqui = new Control(); var h = aqui.Handle;
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, aqui);
                var v = new Ventana(Opciones.Leer(new string[0]));
                var t = new System.Windows.Forms.Timer { Interval = 300 };
                int paso = 0;
                var reloj = Stopwatch.StartNew();
                t.Tick += delegate
                {
                    var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Tu código o número de pedido" && f.Visible);
                    if (dlg != null)
                    {
                        // 1º y 3º: se escribe un número; 2º y 4º (con el rechazo): se cierra sin más
                        dialogos.Add(string.Join(" | ", dlg.Controls.OfType<Label>().Select(l => l.Text)));
                        if (dialogos.Count % 2 == 1) { dlg.Controls.OfType<TextBox>().First().Text = "ACT-PRUEBA-" + dialogos.Count; dlg.DialogResult = DialogResult.OK; }
                        else dlg.Close();
                        return;
                    }
                    if (reloj.Elapsed.TotalSeconds > 120) { t.Stop(); v.Close(); }
                    if ((bool)Campo(v, "buscando")) return;
                    if (paso == 0 || paso == 3) { paso++; Llamar(v, "Buscar", gps, false); }   // "Elegir la carpeta"
                    else if (paso == 1 && dialogos.Count == 2)
                    {
                        fin.Add(Texto(v, "lblEstadoGps")); fin.Add(Texto(v, "lblAyudaGps"));
                        paso = 2; Llamar(v, "CambiarPedido");   // "Pedido … (cambiar)"
                    }
                    else if (paso == 2 && dialogos.Count == 3) paso = 3;
                    else if (paso == 4 && dialogos.Count == 4) { fin.Add(Texto(v, "lblEstadoGps")); t.Stop(); v.Close(); }
                };
                v.Shown += delegate { t.Start(); };
                Application.Run(v);
            }
            Registro.Linea -= oir;

            Assert.Equal(4, dialogos.Count);
            Assert.DoesNotContain(Rechazo, dialogos[0]);                  // la primera vez solo pide
            Assert.Contains(Rechazo, dialogos[1]);                        // luego, con el motivo del servidor
            Assert.Equal("NO SE HA PODIDO COMPROBAR TU PEDIDO", fin[0]);
            Assert.Contains(Rechazo, fin[1]);
            Assert.Contains(log, l => l.StartsWith("Comprobando el pedido ACT-PRUEBA-1"));
            Assert.Contains(log, l => l.StartsWith("Comprobando el pedido ACT-PRUEBA-3"));   // el cambiado, sin pedirlo antes
            Assert.Contains(Rechazo, dialogos[3]);
            Assert.Equal("NO SE HA PODIDO COMPROBAR TU PEDIDO", fin[2]);
            Assert.DoesNotContain(log, l => l.StartsWith("Familia de mapas"));   // sin pedido, el catálogo ni se carga
            Assert.False(File.Exists(guardado));                          // lo rechazado no se guarda
        }

        static void Copiar(string de, string a)
        {
            Directory.CreateDirectory(a);
            foreach (var f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(a, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(de)) Copiar(d, Path.Combine(a, Path.GetFileName(d)));
        }
        static string Foto(string d)   // ficheros, tamaños y fechas
        {
            return string.Join("\n", Directory.GetFiles(d, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + " " + new FileInfo(f).Length + " " + File.GetLastWriteTimeUtc(f).Ticks));
        }

        [Theory]
        [InlineData("ACT-PRUEBA-AUTO", "Este es el servidor de pruebas: " + Rechazo)]   // el guardado de otra vez: rechazado
        [InlineData(null, "No hay ningún número de pedido guardado")]  // sin número no se pregunta: es el error
        public void AutoAcabaCon2YNoTocaElGps(string numero, string motivo)
        {
            string gps = Path.Combine(tmp, "gps"), datos = Path.Combine(tmp, "datos");
            Copiar(Path.Combine(Stubs(), "gps"), gps);
            string foto = Foto(gps);
            if (numero != null) { Directory.CreateDirectory(Path.Combine(datos, "EvvoMex")); File.WriteAllText(Path.Combine(datos, "EvvoMex", "pedido.txt"), numero); }
            using (Servidor())
            {
                string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Ventana).Assembly.CodeBase).LocalPath), "EvvoMex.exe");
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" /auto \"/carpeta:" + gps + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                psi.EnvironmentVariables["XDG_DATA_HOME"] = datos;   // su propia carpeta de datos (Registro.Carpeta)
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(120000));
                    Assert.Equal(2, p.ExitCode);
                }
            }
            string log = File.ReadAllText(Path.Combine(datos, "EvvoMex", "evvomex.log"));
            Assert.Contains("Mensaje al cliente: " + motivo, log);
            Assert.Equal(numero != null, log.Contains("Comprobando el pedido " + numero));
            Assert.Equal(foto, Foto(gps));
        }

        [Fact]
        public void ElNumeroGuardadoValeOtraVezYProponerCambiaElQueSeManda()
        {
            File.WriteAllText(guardado, "ACT-GUARDADO\r\n");               // lo que dejó una vuelta anterior
            Assert.Equal("ACT-GUARDADO", Pedido.Numero);
            Pedido.Proponer("ACT-NUEVO");
            Assert.Equal("ACT-NUEVO", Pedido.Numero);
            using (Servidor())
                Assert.Contains(Rechazo, Pedido.Comprobar(null, null));
            Assert.False(Pedido.Taller);
            Assert.Equal("ACT-GUARDADO\r\n", File.ReadAllText(guardado));  // lo rechazado no sustituye al guardado
        }

        [Fact]
        public void SinIdentificadorDondeNoSePuedeLeer()
        {
            // Aquí (Mono, sin kernel32) no se puede leer ninguno: null, nada inventado.
            string gps = Path.Combine(Stubs(), "gps");
            Assert.Null(Pedido.IdMemoria(gps));
            Assert.Null(Pedido.UuidVolumen(gps));
            Assert.Equal("No se ha podido obtener este dato",
                typeof(Ventana).GetMethod("IdMemoria", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { gps }));
        }
    }
}
