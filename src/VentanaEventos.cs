/*
 * Long-running event handlers of the main window, split into small helper classes that each hold
 * the controls they need in public fields. DialogoSobrantes drives the leftover-folder dialog:
 * totals of checked items, a confirmation, then removal on a worker thread with progress
 * marshalled back through BeginInvoke and the dialog kept open until it finishes. CopiaATarjeta
 * adds up copied bytes and forwards percentages to act.Avance, and DescargaNovedad downloads the
 * new version and closes its dialog with OK. ActualizarAhora locks the window, wires the act
 * callbacks, runs the card preparation and act.Ejecutar off the UI thread, then restores the
 * controls and shows success, cancellation or error; in auto mode it closes with exit code 0 or 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvvoMex
{
    /// <summary>
    /// Los eventos largos de la ventana, en clases aparte.
    /// </summary>
    partial class Ventana : Form
    {
        // El cuadro de las carpetas que sobran en el GPS.
        private sealed class DialogoSobrantes
        {
            public Form f;
            public CheckedListBox lista;
            public Barra barraF;
            public Label estado;
            public Button quitar;
            public Button cerrar;
            public Action total;
            public bool quitando;

            /// <summary>
            /// Sums the Bytes of every checked Sobrante; with nothing checked, or only zero-byte
            /// items, the button is disabled and shows no size.
            /// </summary>
            public void Total()
            {
                long t = 0;
                foreach (Sobrante x in lista.CheckedItems) t += x.Bytes;
                quitar.Text = t > 0 ? "Quitar las marcadas (" + Util.Tam(t) + ")" : "Quitar las marcadas";
                quitar.Enabled = t > 0;
            }

            public void AlMarcar(object s, ItemCheckEventArgs e)
            {
                // ItemCheck is raised before CheckedItems reflects the change, so the total is
                // posted with BeginInvoke to run after the new check state is in place.
                f.BeginInvoke((MethodInvoker)(() => total()));
            }

            public void AlCerrar(object s, FormClosingEventArgs e)
            {
                // Refuses to close while removal is in progress; quitando is cleared before the
                // final Close in Quitar_Click, so that close is not blocked.
                if (quitando) e.Cancel = true;
            }

            public void Cerrar_Click(object sender, EventArgs e)
            {
                f.Close();
            }

            public async void Quitar_Click(object sender, EventArgs e)
            {
                var elegidas = lista.CheckedItems.Cast<Sobrante>().ToList();
                if (elegidas.Count == 0) return;
                var aQuitar = elegidas.Sum(x => x.Bytes);
                // The default button is the second one (No), so pressing Enter does not delete
                // anything.
                if (MessageBox.Show(f, "Se van a quitar del GPS " + (elegidas.Count == 1 ? "1 carpeta" : elegidas.Count + " carpetas") + " (" + Util.Tam(aQuitar) + ").\n" +
                        "No las usa ningún programa de tu GPS. Se quitan del GPS y no se pueden recuperar.\n\n¿Seguir?",
                    f.Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                quitando = true;
                // Selection, close and repeat clicks are all disabled so the list being removed
                // cannot change under the worker.
                quitar.Enabled = false; cerrar.Enabled = false; lista.Enabled = false;
                barraF.Visible = true;
                Registro.Escribir("El cliente quita " + elegidas.Count + " carpetas que sobran (" + Util.Tam(aQuitar) + ")");
                string error = null;
                // Quitar returns null on success or a message to show, and it reports (done, of)
                // bytes from the worker thread, so each update is posted to the dialog's thread.
                await Task.Run(() => error = CarpetasSobrantes.Quitar(elegidas, (hecho, de) =>
                {
                    f.BeginInvoke((MethodInvoker)(() =>
                    {
                        // Whatever Util.Pct returns is clamped to 0..100 because the progress bar
                        // rejects values outside its range.
                        barraF.Value = Math.Max(0, Math.Min(100, Util.Pct(hecho, de)));
                        estado.Text = "Quitando del GPS: " + Util.Tam(hecho) + " de " + Util.Tam(de);
                    }));
                }));
                quitando = false;
                if (error == null)
                    MessageBox.Show(f, "Hecho: " + Util.Tam(aQuitar) + " más de sitio en el GPS.", f.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(f, error, f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The dialog closes after either outcome, once the user has seen the result box.
                f.Close();
            }
        }

        // El avance de la copia a la tarjeta.
        private sealed class CopiaATarjeta
        {
            public long total;
            public long hecho;
            public Ventana ventana;

            /// <summary>
            /// Each call adds n copied bytes to the running total and reports the percentage of
            /// total through the window's act.Avance.
            /// </summary>
            public void Copiado(long n)
            {
                hecho += n;
                ventana.act.Avance(Util.Pct(hecho, total), "Copiando a la tarjeta: " + Util.Tam(hecho) + " de " + Util.Tam(total));
            }
        }

        // Bajar la versión nueva del actualizador.
        private sealed class DescargaNovedad
        {
            public Form f; public Label lNota; public Button bajar, luego; public string hecha;

            public async void Bajar_Click(object sender, EventArgs e)
            {
                // Both buttons stay disabled during the download, so it cannot be started twice or
                // the dialog dismissed mid-download.
                bajar.Enabled = false;
                luego.Enabled = false;
                lNota.ForeColor = Gris;
                lNota.Text = "Descargando la versión " + Novedad.Nueva + " y comprobando que llega entera…";
                try
                {
                    // On success the result of Novedad.Bajar is kept in hecha for the caller, and
                    // setting DialogResult closes the modal dialog with OK.
                    hecha = await Task.Run(() => Novedad.Bajar(null));
                    f.DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    lNota.ForeColor = Rojo;
                    lNota.Text = "No se ha podido: " + ex.Message + " Prueba otra vez en un rato.";
                    // After a failure both buttons are enabled again so the user can retry or
                    // leave.
                    bajar.Enabled = true;
                    luego.Enabled = true;
                }
            }
        }

        async void ActualizarAhora()
        {
            // Mientras se actualiza no se deja pulsar nada más.
            trabajando = true;
            cardAct.Enabled = false;
            btnBuscar.Enabled = false;
            btnActualizar.Enabled = false;
            lnkCarpeta.Enabled = false;
            btnAvanzadas.Enabled = false;
            btnQuitarPaises.Enabled = false;
            BotonPrincipal(1);
            // Cancellation is prepared and the callbacks are wired before the worker starts, so
            // the first progress report already reaches the window.
            act.PrepararCancelar();
            act.YaNoSePuedeCancelar = act_YaNoSePuedeCancelar;
            btnCancelar.Text = "Cancelar la actualización";
            btnCancelar.Enabled = true; btnCancelar.Visible = true; btnQuitarPaises.Visible = false;
            pasos.Advertencia(false); haySobrantes = false; btnSobrantes.Visible = false;
            cardOferta.Visible = false;
            pbFoto.Visible = false;
            hayDescargas = false; btnBorrarDescargas.Visible = false;
            lnkCopia.Width = Esc(485);
            Resultado(Ambar, "ACTUALIZANDO", "Actualización en curso. No desconectes el GPS ni apagues el ordenador.\n" +
                "El progreso y el tiempo restante se actualizan automáticamente.");
            lnkCopia.Visible = false;
            PonerPaso(2, false);
            lblPct.ForeColor = Azul; lblPct.Text = "0 %"; barra.Value = 0;
            Energia.NoDormir(true);
            act.Paso = act_Paso;
            act.Avance = act_Avance;
            act.Bajando = act_Bajando;
            // Downloaded files are deleted automatically only in auto mode; otherwise the user is
            // offered the choice afterwards.
            act.BorrarDescargas = op.Auto;
            string error = null;
            await Task.Run(() =>
            {
                try
                {
                    // The card preparation runs inside the same try as the update, so a failure
                    // there is reported just like an update error.
                    if (tarjetaDestino != null) PrepararTarjeta();
                    act.Ejecutar();
                }
                catch (Exception ex)
                {
                    error = Mensajes.Amigable(ex);
                    // Si el programa de GPS desaparece es que el cable USB se ha caído.
                    try
                    {
                        // If the GPS root has disappeared, the generic message is replaced by the
                        // lost-connection one; any exception from this check is ignored so the
                        // earlier message stands.
                        if (act.Gps != null && !Directory.Exists(act.Gps.Raiz))
                            error = "Se ha perdido la conexión con el GPS.\n" +
                                "Comprueba que sigue conectado con el cable (o la tarjeta en el lector), " +
                                "espera a que salga en 'Este equipo' y vuelve a pulsar ACTUALIZAR.\n" +
                                "Lo que ya estaba puesto se recupera solo al volver a conectarlo.";
                    }
                    catch { }
                    ultimoTecnico = Mensajes.Tecnico(ex);
                    // A cancellation is recognised only by this exact text, the same text tested
                    // again further down, and it is logged without the exception details.
                    Registro.Escribir(error == "Actualización cancelada. No se ha tocado nada del GPS." ? "CANCELADA por el cliente"
                                                                  : "ERROR: " + ultimoTecnico + Environment.NewLine + ex);
                    Registro.Escribir("Mensaje al cliente: " + error.Replace("\n", " "));
                }
            });
            // Sleep prevention, the busy flag and the temporary files are cleaned up whatever the
            // outcome.
            Energia.NoDormir(false);
            trabajando = false;
            Actualizacion.BarrerLoNuestro();
            btnCancelar.Visible = false; btnQuitarPaises.Visible = true;
            BotonPrincipal(error == null ? 2 : 0);
            btnAvanzadas.Enabled = true; btnQuitarPaises.Enabled = gps != null;
            InfoTecnica();
            // The backup link is shown after success or failure alike, as long as the backup
            // folder exists.
            if (act.CarpetaCopia != null && Directory.Exists(act.CarpetaCopia))
            {
                lnkCopia.Text = "Abrir la copia de seguridad";
                lnkCopia.Visible = true;
            }
            if (error == null)
            {
                barra.Value = 100; lblPct.Text = "100 %"; lblPct.ForeColor = Verde;
                PonerPaso(6, false);
                lblEstado.Text = "Actualización completada correctamente.";
                cardOferta.Visible = true;
                // The photo is shown only if an image was actually loaded.
                pbFoto.Visible = pbFoto.Image != null;
                OfrecerBorrarDescargas();
                string programaSeguridad = act != null ? act.ProgramaSeguridad : null;
                Resultado(Verde, "✓  GPS ACTUALIZADO CORRECTAMENTE",
                    "Tu EvvoMex está listo para utilizarse.\nAntes de desconectarlo, expúlsalo con el icono del USB " +
                    "junto al reloj. Después pulsa NAVEGACIÓN en el GPS." +
                    ((act != null && act.BytesVocesQuitadas > 0) ? "\n\nHe quitado las voces que no eran en español (" + Util.Tam(act.BytesVocesQuitadas) + ") para dejar sitio a los mapas. Están guardadas en la copia de tu ordenador." : "") +
                    (string.IsNullOrEmpty(programaSeguridad) ? "" :
                        "\n\nSi alguna vez el GPS se te queda bloqueado en algún país (nos ha pasado en Francia), " +
                        "cambia al programa «" + programaSeguridad + "»: lo dejamos preparado justo para eso.") +
                    ((act != null ? act.NotaDanados() : null) ?? ""));
                Registro.Escribir("LISTO");
                if (gps != null)
                {
                    // What is installed is re-read from the note on the GPS, so the screen
                    // reflects the GPS rather than the run, and the date is stamped now in
                    // invariant format before FechaCorta shortens it.
                    puestoEnGps = Actualizacion.LeerPuesto(Actualizacion.LeerNota(gps));
                    fechaPuesto = FechaCorta(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    avisoYaEsta = false;
                }
                // In auto mode the window closes at once with exit code 0, which Main returns.
                if (op.Auto) { CodigoSalida = 0; Close(); }
                else
                {
                    AvisoNavegacion();
                    btnBuscar.Enabled = true; lnkCarpeta.Enabled = true;
                }
            }
            else
            {
                if (error == "Actualización cancelada. No se ha tocado nada del GPS.") Cancelada();
                else
                {
                    lblPct.ForeColor = Rojo;
                    // The failed step is marked at the step reached, but never before step 2.
                    PonerPaso(Math.Max(pasoActual, 2), true);
                    Resultado(Rojo, "✕  NO SE HA PODIDO TERMINAR", error + "\nSi no se arregla: WhatsApp 600 000 000 (envía el registro desde Modo técnico).");
                }
                // Both cancellation and error end an auto run with exit code 1.
                if (op.Auto) { CodigoSalida = 1; Close(); }
                else
                {
                    // The update card and the country button come back only if a GPS is still
                    // known, and Recalcular refreshes the rest of the window.
                    btnBuscar.Enabled = true; lnkCarpeta.Enabled = true; cardAct.Enabled = gps != null; btnQuitarPaises.Enabled = gps != null;
                    Recalcular();
                }
            }
        }
    }
}
