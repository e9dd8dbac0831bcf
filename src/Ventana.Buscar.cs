using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvvoMex
{
    /// <summary>
    /// La ventana.
    /// </summary>
    internal partial class Ventana : Form
    {
        #region Busqueda

        /// <summary>
        /// Busca el GPS: primero por USB (lo normal) y, si no hay ninguno y hay
        /// un cable conectado, lo busca tambien como GPS Android por MTP.
        /// </summary>
        async void Buscar(string carpeta, bool conCable)
        {
            // buscando and trabajando block re-entry: a second click, or a search started while an
            // update or map restore runs, returns without touching the buttons or the state text.
            if (buscando || trabajando) return;   // sin doble clic
            buscando = true;
            btnBuscar.Enabled = false;
            cardAct.Enabled = false;
            btnActualizar.Enabled = false;
            btnQuitarPaises.Enabled = false;
            PasosHechos(0);
            lblPct.Text = "";

            Gps elegido;
            try
            {
                elegido = await BuscarYComprobar(carpeta, conCable);
            }
            finally
            {
                // This runs even when BuscarYComprobar throws, so the Buscar button is never left
                // disabled; InfoTecnica is refreshed whether or not a unit was chosen.
                buscando = false;
                btnBuscar.Enabled = true;
                InfoTecnica();
            }
            // null means BuscarYComprobar has already told the customer what happened, so nothing
            // more is shown here.
            if (elegido == null) return;

            // El GPS ya esta identificado: se revisa ahora.
            EstadoGps(Azul, "REVISANDO EL GPS…",
                "Mirando sus programas, mapas y puntos de interés. En los GPS con muchos programas tarda uno o dos minutos. No lo desconectes.");
            Cursor = Cursors.WaitCursor;
            Refresh();
            var sw = Stopwatch.StartNew();

            // The cache lives only for this review and is cleared in the finally below, so a later
            // review never reuses names read from a unit that may since have changed or been
            // unplugged.
            Producto.Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // buscando is set again after the finally above cleared it, because the review still
            // runs and a new search must not start on top of it.
            buscando = true;            // la revision no deja buscar otra vez
            btnBuscar.Enabled = false;
            try
            {
                // Releer el GPS es lo lento: se hace en segundo plano para no
                // ver el programa congelado; lo que falle aqui lo lee Mostrar.
                try
                {
                    // A failure in the background read is only logged: Mostrar reads whatever is
                    // still missing on the UI thread, so the review goes on either way.
                    await Task.Run(() => LeerAntes(elegido));
                }
                catch (Exception e)
                {
                    Registro.Escribir("  revisando: la lectura previa fallo (" + e.Message + "): se lee al mostrar");
                }
                Registro.Escribir("  revisando: lectura del GPS en segundo plano " + (int)sw.Elapsed.TotalSeconds + " s");
                Mostrar(elegido);
            }
            finally
            {
                Producto.Cache = null;          // la caché es solo de la revision
                Cursor = Cursors.Default;
                buscando = false;
                btnBuscar.Enabled = true;
            }
            Registro.Escribir("GPS revisado en " + (int)sw.Elapsed.TotalSeconds + " s");
            // androides is filled during the search even when a USB unit is found, so the note is
            // added only when both kinds are connected, and never in automatic mode where nobody
            // reads it.
            if (androides.Count > 0 && !op.Auto)
                lblAyudaGps.Text += " Además hay un Android conectado (se actualiza con el programa Android).";
            // Automatic mode moves straight on to the update once the unit has been reviewed.
            if (op.Auto) EmpezarAuto();
        }

        /// <summary>
        /// Localiza el GPS (USB, o bien el GPS Android que va por cable MTP)
        /// y hace las dos revisiones (licencia y familia). Devuelve el GPS
        /// elegido o null si no se puede seguir; en ese caso ya se ha dicho
        /// al cliente que le pasa y que puede hacer.
        /// </summary>
        async Task<Gps> BuscarYComprobar(string carpeta, bool conCable)
        {
            EstadoGps(GrisClaro, "BUSCANDO EL GPS…", "Buscando el GPS conectado al ordenador.");

            var encontrados = new List<Gps>();
            // Listing drives and probing MTP run off the UI thread; encontrados and androides are
            // only read after the await, back on the UI thread.
            await Task.Run(() =>
            {
                // `/carpeta` solo mira la unidad pedida; sin el, se buscan
                // todas las unidades extraibles.
                var raices = carpeta != null
                    ? new List<string> { carpeta }
                    : Detector.Unidades();
                Registro.Escribir("Buscando en: " + (raices.Count == 0
                    ? "(no hay unidades extraibles)"
                    : string.Join(", ", raices)));
                encontrados = Detector.Buscar(raices);
                // Los Android por cable (MTP) solo se buscan en "cualquier GPS"
                // (sin carpeta) y con el cable conectado.
                androides = (carpeta == null && conCable) ? Mtp.BuscarSta() : new List<ProgramaMtp>();
            });

            // With no USB unit, an Android one is only reported, never written to; every path in
            // this branch returns null.
            if (encontrados.Count == 0)
            {
                if (androides.Count > 0)
                {
                    // Hay que distinguir el X-13 Evolution del X-24, que se
                    // actualizan con programas distintos.
                    if (EsEvolution13PorMtp(androides))
                    {
                        EstadoGps(Ambar, "ES UN EVVOMEX X-13 EVOLUTION",
                            "Este modelo se actualiza con el programa EvvoMex Actualizador ANDROID, por cable. Escríbenos por WhatsApp (600 000 000) y te mandamos el enlace." + Coletilla(DejarInforme()));
                        Registro.Escribir("X-13 Evolution por MTP (no se puede escribir): " + ResumenAndroid().Replace("\n", " "));
                    }
                    else
                    {
                        EstadoGps(Ambar, "ES UN GPS ANDROID",
                            "Tu GPS (" + androides[0].Aparato + ") está conectado como reproductor multimedia y así no se puede escribir en él.\r\n" +
                            "· Si es un EvvoMex X-24 (Fusion o Evolution), se actualiza con el programa EvvoMex Actualizador ANDROID.\r\n" +
                            "· Si es un EvvoMex X-13 Evolution, se actualiza con ESTE programa: en el GPS, baja la barra de avisos, toca el aviso del USB y elige almacenamiento masivo (también está en Ajustes, en Almacenamiento, en la conexión USB con el ordenador); o apaga el GPS, saca su tarjeta de memoria y métela en el ordenador con un lector. Pulsa luego «Buscar el GPS»." + Coletilla(DejarInforme()));
                        Registro.Escribir("Android por cable encontrado: " + ResumenAndroid().Replace("\n", " "));
                    }
                }
                else
                {
                    // The window is cleared so nothing from a unit found earlier stays on screen
                    // once none is detected.
                    BorrarDatos();
                    var msg = "No encuentro ningún GPS EvvoMex. Comprueba que está encendido y conectado con el cable: el programa lo busca solo. Si no aparece, pulsa 'Elegir la carpeta' o escríbenos por WhatsApp: 600 000 000";
                    // In automatic mode Fallo takes the message in place of the on-screen state.
                    if (op.Auto) Fallo(msg);
                    else
                    {
                        EstadoGps(Rojo, "GPS NO DETECTADO", msg + Coletilla(DejarInforme()));
                        Registro.Escribir(msg);
                    }
                }
                return null;
            }

            // The first unit found is used unless there is more than one, in which case the
            // customer picks, or automatic mode stops.
            var gps = encontrados[0];
            if (encontrados.Count > 1)
            {
                Registro.Escribir("Hay " + encontrados.Count + " EvvoMex conectados: " +
                    string.Join(" | ", encontrados.Select(x => Describir(x))));
                if (op.Auto)
                {
                    // Automatic mode cannot ask, so several units is a failure and /carpeta must
                    // name one.
                    Fallo("He encontrado " + encontrados.Count + " GPS conectados. En modo automatico hay que decir cual con /carpeta:");
                    return null;
                }
                gps = Preguntar(encontrados);
                if (gps == null)
                {
                    EstadoGps(Ambar, "ELIGE UN GPS", "Hay más de un GPS conectado y no has elegido ninguno. Pulsa 'Buscar el GPS'.");
                    return null;
                }
            }

            EstadoGps(GrisClaro, "COMPROBANDO TU PEDIDO…", "Se comprueba tu número de pedido con este GPS.");
            // The order check runs before the catalogue is loaded: without a valid order nothing
            // else is fetched from the server.
            var error = await AsegurarLicencia(gps);
            if (error != null)
            {
                // La ventana se queda en blanco.
                BorrarDatos();
                // Se anotan las unidades de ahora tambien en el rechazo.
                try { unidadesAntes = Detector.Unidades().Count; } catch { }
                // The drive count is stored before the message is shown; an exception while
                // listing drives is ignored so the rejection is still reported.
                EstadoGps(Rojo, "NO SE HA PODIDO COMPROBAR TU PEDIDO", error);
                Registro.Escribir("Mensaje al cliente: " + error.Replace("\n", " "));
                if (op.Auto) Fallo(error);
                return null;
            }

            // Config.Familia must be set before Catalogo.Cargar below, which loads the updates for
            // the family of the chosen unit.
            Config.Familia = gps.EsEvolution13 ? "android/israel" : "wince";
            Registro.Escribir("Familia de mapas: " + Config.Familia);
            EstadoGps(GrisClaro, "CONECTANDO CON EL SERVIDOR…", "Mirando qué actualizaciones hay para tu GPS.");
            string errorCatalogo = null;
            await Task.Run(() =>
            {
                // Any exception is caught inside the task: errorCatalogo carries the friendly text and
                // ultimoTecnico the detail shown by InfoTecnica.
                try { Catalogo.Cargar(); }
                catch (Exception e)
                {
                    errorCatalogo = Mensajes.Amigable(e);
                    ultimoTecnico = Mensajes.Tecnico(e);
                    Registro.Escribir("No se pudo cargar el catalogo: " + ultimoTecnico);
                }
            });
            if (errorCatalogo != null)
            {
                EstadoGps(Rojo, "SIN CONEXIÓN CON EL SERVIDOR", errorCatalogo);
                if (op.Auto) Fallo(errorCatalogo);
                return null;
            }

            return gps;
        }
        #endregion

        #region Devolver los mapas

        /// <summary>
        /// Si el GPS se ha quedado sin mapas y hay una copia en el ordenador,
        /// ofrece devolverselos desde ella.
        /// </summary>
        async void OfrecerDevolverMapas(Gps g)
        {
            // This is async void, so an exception that escaped would have nowhere to go; the outer
            // catch only logs it.
            try
            {
                if (g == null || g.Mapas8 == null) return;
                bool tieneMapas;
                try
                {
                    // An empty or missing maps folder both count as "no maps"; if the folder
                    // cannot be read the offer is skipped rather than risking a wrong prompt.
                    tieneMapas = Directory.Exists(g.Mapas8) && Directory.GetFiles(g.Mapas8).Length > 0;
                }
                catch { return; }
                if (tieneMapas) return;
                if (op.Auto)
                {
                    Registro.Escribir("El GPS esta sin mapas; en automatico no se pregunta");
                    return;
                }

                string copia = Actualizacion.CopiaConMapas(g);
                if (copia == null)
                {
                    Registro.Escribir("El GPS esta sin mapas y no hay ninguna copia en el ordenador");
                    return;
                }
                long bytes = Actualizacion.BytesDeLaCopia(g, copia);
                // The backup folder name holds the date with '.' for ':' and '_' for spaces; this
                // turns it back into readable text for the message and the log.
                string fecha = Path.GetFileName(copia).Replace('.', ':').Replace("_", " ");
                Registro.Escribir("El GPS esta sin mapas; hay copia del " + fecha + " (" + Util.Tam(bytes) + ")");

                if (MessageBox.Show(this,
                        "Tu GPS se ha quedado sin mapas.\n\nSuele pasar cuando se desconecta el cable mientras se estaban cambiando. No se ha perdido nada: tienes una copia en este ordenador, del " + fecha + " (" + Util.Tam(bytes) + ").\n\n¿Quieres que te los devuelva ahora? Tardará unos minutos.\n\nSi prefieres, pulsa No y actualiza: te pondrá los mapas nuevos directamente.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    Registro.Escribir("El cliente ha dicho que no a devolver los mapas");
                    return;
                }

                btnBuscar.Enabled = false;
                btnActualizar.Enabled = false;
                cardAct.Enabled = false;
                TituloGps(Ambar, "DEVOLVIENDO TUS MAPAS...");
                lblAyudaGps.Text = "No desconectes el GPS. Te estoy devolviendo los mapas desde la copia de tu ordenador.";

                int puestos = 0;
                string fallo = null;
                // Restoring copies files and can take minutes, so it runs in the background; a
                // failure becomes friendly text in fallo instead of throwing.
                await Task.Run(() =>
                {
                    try { puestos = Actualizacion.DevolverCopia(g, copia); }
                    catch (Exception x) { fallo = Mensajes.Amigable(x); }
                });

                // The buttons are enabled again before the result is shown, on success and on
                // failure alike. btnActualizar stays off until the new search decides.
                cardAct.Enabled = true;
                btnBuscar.Enabled = true;
                if (fallo != null)
                {
                    Resultado(Rojo, "NO HE PODIDO DEVOLVER LOS MAPAS", fallo + "\nLa copia sigue en tu ordenador: no se ha perdido nada.");
                    return;
                }
                Resultado(Verde, "✓  MAPAS DEVUELTOS",
                    "Te he devuelto " + puestos + " archivos desde la copia del " + fecha + ".\nTu GPS vuelve a tener los mapas que tenía. Si quieres los nuevos, pulsa ACTUALIZAR MI GPS.");
                // The unit is searched again on its own root, without MTP, so the window shows the
                // maps that were just restored.
                Buscar(g.Raiz, false);
            }
            catch (Exception e)
            {
                Registro.Escribir("Devolver los mapas: " + e.Message);
            }
        }
        #endregion

        #region Quitar mapas de países

        /// <summary>
        /// Programa aparte en el programa: aqui no se instala nada, se quitan
        /// de la memoria del GPS los mapas de los países y zonas que no usa.
        /// </summary>
        void AbrirQuitarMapas()
        {
            var f = new Form
            {
                Text = "Programa EvvoMex — Quitar mapas de países",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                Size = new Size(520, 480)
            };

            var t = NuevaEtiqueta(14, 260);
            t.Top = 12;
            t.Text = "CUÁLES NO USA";

            var s = NuevaEtiqueta(13, 470);
            s.Top = 44;
            s.Text = "Marca con  doble clic  las que nunca usa: sus mapas salen de la memoria del GPS. No se tocan Europa ni los programas.";

            var lista = new CheckedListBox
            {
                Location = new Point(18, 110),
                Size = new Size(470, 232),
                Font = new Font("Microsoft Sans Serif", 9.5F),
                CheckOnClick = true
            };

            // Barra del progreso mientras se quitan.
            var barraF = new Barra { Location = new Point(18, 98), Size = new Size(464, 7), Visible = false };

            var estado = NuevaEtiqueta(12, 470);
            estado.Top = 352;

            var quitar = new Button
            {
                Location = new Point(18, 394), Width = 280, Height = 46,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0x93, 0x2D, 0x2D),
                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12F), Text = "Quitar las marcadas"
            };
            quitar.FlatAppearance.BorderSize = 0;
            quitar.Cursor = Cursors.Hand;
            quitar.Enabled = false;

            var cerrar = new Button
            {
                Location = new Point(318, 394), Width = 170, Height = 46,
                FlatStyle = FlatStyle.Flat, BackColor = Cian, ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 11F), Text = "Cerrar"
            };
            cerrar.FlatAppearance.BorderSize = 0;
            cerrar.Cursor = Cursors.Hand;

            DobleBuffer(f); DobleBuffer(t); DobleBuffer(s); DobleBuffer(lista); DobleBuffer(estado);

            f.Controls.AddRange(new Control[] { t, s, lista, barraF, estado, quitar, cerrar });

            // Lo que quedaria libre con lo marcado.
            Action total = () =>
            {
                // CheckedItems is read here; ItemCheck below posts this call so it runs after the
                // check state has changed.
                var bytes = (from ZonaEnGps z in lista.CheckedItems select z.Bytes).Sum();
                quitar.Text = bytes > 0 ? "Quitar las marcadas (" + Util.Tam(bytes) + ")" : "Quitar las marcadas";
                quitar.Enabled = bytes > 0;
            };

            // RevisarSobrantes is posted so it runs after the dialog has closed and ShowDialog has
            // returned.
            cerrar.Click += (o, e) => { f.Close(); BeginInvoke(new MethodInvoker(RevisarSobrantes)); };

            lista.ItemCheck += (o, e) =>
            {
                // ItemCheck salta con el marcado viejo: el total a la proxima vuelta
                f.BeginInvoke(new MethodInvoker(() => total()));
            };

            bool quitando = false, quitado = false;
            // While maps are being removed the dialog cannot be closed, so the progress callbacks
            // never post to a disposed form.
            f.FormClosing += (o, e) => { if (quitando) e.Cancel = true; };

            quitar.Click += async (o, e) =>
            {
                var elegidas = lista.CheckedItems.Cast<ZonaEnGps>().ToList();
                if (elegidas.Count == 0) return;
                // aQuitar is summed from the list at the moment of the click, so the confirmation
                // shows exactly what will be removed.
                long aQuitar = elegidas.Sum(z => z.Bytes);

                // Si marca las que tiene instaladas ahora, se le dice claro.
                var ultimas = elegidas.Where(z => z.EsLaUltima).ToList();
                // EsLaUltima marks the maps from the latest update; the warning quotes the version
                // of the first of them only.
                string aviso = ultimas.Count == 0 ? ""
                    : "OJO: " + (ultimas.Count == 1 ? "lo que has marcado NO es un mapa viejo" : "lo que has marcado NO son mapas viejos") +
                      ".\nSon los mapas que tiene tu GPS ahora mismo (" + (ultimas[0].Version ?? "") + "), los de la última actualización. Si los quitas, para volver a tenerlos hay que actualizar otra vez y descargarlos de nuevo.\n\n";

                // No is the default button, because removing keeps no copy.
                if (MessageBox.Show(f,
                        aviso + "Se van a quitar del GPS: " + string.Join(", ", elegidas.Select(z => z.Texto)) +
                        " (" + Util.Tam(aQuitar) + ").\n\nNo se guarda copia: si los necesitas, se vuelven a poner con 'Solo algunas zonas'.\n\n¿Quitar?",
                        f.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                quitando = true;
                quitar.Enabled = false; cerrar.Enabled = false; lista.Enabled = false;
                barraF.Visible = true;
                Registro.Escribir("El cliente quita las zonas: " + string.Join(", ", elegidas.Select(z => z.Id + " (" + (z.Version ?? "?") + (z.EsLaUltima ? ", LAS DE AHORA" : "") + ")")));

                // gps is copied to a local so the background task uses the unit shown when the
                // click happened.
                var g = gps;
                string error = null;
                long liberado = 0;
                await Task.Run(() =>
                {
                    try
                    {
                        // Progress arrives on the worker thread and is posted to the dialog; the
                        // percentage is clamped to 0..100 before it is set on the bar.
                        liberado = QuitarPaises.Quitar(g, elegidas.Select(z => z.Id), (hecho, de) => f.BeginInvoke(new MethodInvoker(() =>
                        {
                            barraF.Value = Math.Max(0, Math.Min(100, Util.Pct(hecho, de)));
                            estado.Text = "Quitando: " + Util.Tam(hecho) + " de " + Util.Tam(de);
                        })));
                    }
                    catch (Exception x) { error = x.Message; Registro.Escribir("ERROR al quitar paises: " + x); }
                });

                // quitado is set even when removal failed, so the unit is reviewed again after
                // closing in either case.
                quitando = false; quitado = true;
                if (error == null)
                    MessageBox.Show(f, "Hecho: " + Util.Tam(liberado) + " más de sitio en el GPS.",
                        f.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(f, "No se han podido quitar todos (" + error + ").\nComprueba que el GPS sigue conectado y vuelve a probar.",
                        f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                f.Close();
            };

            // Las zonas con mapas en el GPS, leidas del propio GPS.
            // The list is built from what is actually on the unit, with each zone's size, version
            // and whether it is the latest already filled in.
            var zonas = QuitarPaises.Zonas(gps);

            lista.Items.AddRange(zonas.Cast<object>().ToArray());
            // Every zone starts unchecked, so nothing is removed unless the customer marks it.
            for (int i = 0; i < lista.Items.Count; i++)
                lista.SetItemChecked(i, false);
            // Called once by hand, because no ItemCheck has fired yet, so the button starts
            // disabled.
            total();
            estado.Text = zonas.Count == 0 ? "No hay mapas de países en este GPS: no hay nada que quitar." : "";

            using (f) f.ShowDialog(this);

            // Si se ha quitado algo, se vuelve a revisar el GPS.
            if (quitado)
            {
                // Posted, so the new search starts after ShowDialog has fully returned, using the
                // same folder and cable options as the start.
                BeginInvoke(new MethodInvoker(() =>
                {
                    Buscar(op.Carpeta, op.CableMtp);
                    RevisarSobrantes();
                }));
            }
        }

        // Una etiqueta del cuadro: letra de tantos píxeles y, como mucho, tan ancha; crece hacia
        // abajo con el texto.
        static Label NuevaEtiqueta(float px, int ancho)
        {
            return new Label
            {
                Left = 18, AutoSize = true, MaximumSize = new Size(ancho, 0),
                Font = new Font("Segoe UI", px, GraphicsUnit.Pixel), ForeColor = Gris
            };
        }

        // Pinta sin parpadeo: DoubleBuffered está protegido, así que se pone por reflexión.
        static void DobleBuffer(Control c)
        {
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(c, true, null);
        }
        #endregion
    }
}
