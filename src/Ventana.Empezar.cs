/*
 * Handles the start of a GPS update and the scaling of the window's canvas to the screen. Empezar
 * runs a chain of checks and questions, each of which can return early. These cover whether the
 * device is already up to date, which programs the POI, radar or settings-only modes touch, a
 * warning before leaving only the base map, running on battery, the memory-card route with its
 * free-space checks, and the computer's free space and backup choice. Only after all of them does
 * it call ActualizarAhora. Along the way it fills the fields act, programasSolo and
 * tarjetaDestino, which later steps read; PrepararTarjeta then clones the device onto the card and
 * points act.Gps at the copy found there. CancelarActualizacion asks act to stop, and PonerNovedad
 * shows the new-version notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvvoMex
{
    internal partial class Ventana : Form
    {
        // Qué programas poner solo y cuáles va a dejar
        private List<string> ElegirProgramas(string titulo, string explica, List<KeyValuePair<string, string>> opciones = null)
        {
            // With no options given, one entry is built per program in gps.Programas: the key is
            // the program name, and the label is the name plus a suffix when EsPal is true.
            // Checklist rows are added in this same order, which is what lets row i map back to
            // lista[i].Key further down.
            var lista = opciones ?? gps.Programas
                .Select(pr => new KeyValuePair<string, string>(pr.Nombre, pr.Nombre + (pr.EsPal ? "   (X-13 P)" : ""))).ToList();

            // The using block disposes the dialog on every exit, including cancel and the
            // empty-selection return.
            using (var dialogo = new Form
            {
                Text = titulo, Font = Font, BackColor = Color.White, ClientSize = new Size(520, 320),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
            })
            {
                var lab = new Label { Text = explica, Location = new Point(16, 12), Size = new Size(488, 58), ForeColor = Gris };
                var lst = new CheckedListBox { Location = new Point(16, 74), Size = new Size(488, 162), CheckOnClick = true, Font = new Font("Segoe UI", 10f) };
                // Every row starts ticked, so pressing Continuar without touching anything returns
                // every key.
                foreach (var entrada in lista) lst.Items.Add(entrada.Value, true);
                var aceptar = Boton("Continuar", 16, 250, 240, 42);
                var cancelar = Boton("Cancelar", 264, 250, 240, 42, GrisClaro, 11f, null);
                aceptar.DialogResult = DialogResult.OK; cancelar.DialogResult = DialogResult.Cancel;
                dialogo.Controls.Add(lab); dialogo.Controls.Add(lst); dialogo.Controls.Add(aceptar); dialogo.Controls.Add(cancelar);
                dialogo.AcceptButton = aceptar; dialogo.CancelButton = cancelar;
                // Null is the signal for "do nothing"; callers return at once when they get it.
                if (dialogo.ShowDialog(this) != DialogResult.OK) return null;
                var claves = new List<string>();
                // Ticked rows are turned back into keys, not labels, so callers get plain program
                // names even when the rows show decorated text such as a name followed by its POI
                // type.
                for (int i = 0; i < lst.Items.Count; i++) if (lst.GetItemChecked(i)) claves.Add(lista[i].Key);
                // Ticking nothing is treated like cancelling, after a notice, so a caller never
                // receives an empty list from this method.
                if (claves.Count == 0) { MessageBox.Show(this, "No has marcado ningún programa, así que no hago nada.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
                return claves;
            }
        }
        /// <summary>
        /// A null or empty list gives the generic "en cada programa" wording; otherwise names are
        /// joined, e.g. ["A","B"] gives "en A, B".
        /// </summary>
        private static string EnProgramas(List<string> l) { return l == null || l.Count == 0 ? "en cada programa" : "en " + string.Join(", ", l); }

        // Si el ordenador anda con la batería, actualizar el GPS por el cable, unos
        // veinte minutos, no es buen momento: el ordenador se apaga a mitad.
        private static bool ConLaBateria(out string cuanto)
        {
            // The out value is set before the try, so every false return, including the catch,
            // leaves it empty.
            cuanto = "";
            try
            {
                Energia.EstadoEnergia st;
                // If the Win32 power-status call fails, the method answers "not on battery", so
                // the warning is skipped rather than blocking the update.
                if (!Energia.GetSystemPowerStatus(out st)) return false;
                // Any non-zero line status, including an unknown one, counts as not on battery;
                // only zero goes on.
                if (st.Linea != 0) return false;                 // con el cargador
                // Bit 128 of the battery flag means the machine has no system battery, as on a
                // desktop.
                if ((st.Bateria & 128) != 0) return false; // no tiene batería
                // Only a percentage up to 100 is shown; anything larger is left out. Example:
                // Tanto 42 and Segundos 1800 give "Le queda un 42 % de batería, para unos 30
                // minutos."
                if (st.Tanto <= 100) cuanto = "Le queda un " + st.Tanto + " % de batería";
                // Only a positive seconds value is used. Math.Max keeps a short remainder from
                // reading as zero: 45 s shows as 1 minute.
                if (st.Segundos > 0) cuanto += (cuanto.Length > 0 ? ", para unos " : "Le queda para unos ") + Math.Max(1, st.Segundos / 60) + " minutos";
                if (cuanto.Length > 0) cuanto += ".";
                // True is returned even when no amount is known; Empezar then logs that the amount
                // is unknown.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the design size, cut down to the working area of the screen under the cursor
        /// minus 20 px in width and 60 px in height. Example: design 1000×700 on a 1366×728 area
        /// gives 1000×668. On any error the design size is used as is.
        /// </summary>
        private static Size SitioQueHay()
        {
            try
            {
                // WorkingArea es la pantalla menos la barra de tareas: la ventana
                // tiene que caber entera dentro.
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                return new Size(Math.Min(Diseno.Width, area.Width - 20), Math.Min(Diseno.Height, area.Height - 60));
            }
            catch { return Diseno; }
        }

        // Apunta el sitio y la letra con que nace cada control, para escalarlos luego
        private void ApuntarDiseno(Control padre)
        {
            // Walks the whole control tree. Bounds and font size are recorded only the first time
            // a control is seen, so a second call after scaling does not overwrite the design
            // values with scaled ones.
            foreach (Control c in padre.Controls)
            {
                if (!sitioDeNacimiento.ContainsKey(c)) sitioDeNacimiento[c] = c.Bounds;
                if (!letraDeNacimiento.ContainsKey(c)) letraDeNacimiento[c] = c.Font.Size;
                ApuntarDiseno(c);
            }
        }

        /// <summary>
        /// Scales every recorded control from its design values, not its current bounds, so
        /// repeated resizes do not add up rounding errors. Controls with no record keep their
        /// bounds, but their children are still visited.
        /// </summary>
        private void Escalar(Control padre, float k)
        {
            foreach (Control c in padre.Controls)
            {
                Rectangle r;
                // Math.Round rounds halves to even. Example at k 1.25: 16,74 488×162 becomes 20,92
                // 610×202, because 92.5 and 202.5 round down.
                if (sitioDeNacimiento.TryGetValue(c, out r))
                    c.Bounds = new Rectangle((int)Math.Round(r.X * k), (int)Math.Round(r.Y * k), (int)Math.Round(r.Width * k), (int)Math.Round(r.Height * k));

                float pt;
                if (letraDeNacimiento.TryGetValue(c, out pt))
                {
                    // Si Estilo.Fuente devuelve la misma fuente, no se vuelve a asignar.
                    var f = Estilo.Fuente(c.Font.FontFamily.Name, pt);
                    // Skipping an identical font avoids a needless Font assignment and the change
                    // notifications and relayout it would raise.
                    if (!ReferenceEquals(c.Font, f)) c.Font = f;
                }

                Escalar(c, k);
            }
        }

        private void CentrarLienzo()
        {
            // Nothing to do until the canvas exists.
            if (lienzo == null) return;
            // The smaller of the two ratios is taken so the whole canvas fits. Example: a 1200×700
            // client over a 1000×700 design gives min(1.2, 1.0) = 1.0.
            var k = Math.Min(ClientSize.Width / (float)Diseno.Width, ClientSize.Height / (float)Diseno.Height);
            // The factor is clamped to 0.7–1.8; below 0.7 the canvas can be larger than the client
            // area, and the centring below handles that.
            k = Math.Max(0.7f, Math.Min(1.8f, k));
            // Small resizes of under 0.005 in scale skip the costly rescale and only recentre.
            if (Math.Abs(k - escala) > 0.005f)
            {
                // Layout is suspended so that resizing many children does not relayout the canvas
                // once per change.
                lienzo.SuspendLayout();
                // escala is stored before the rescale and the size calls below, so everything
                // after this point works with the new factor.
                escala = k;
                // The text scale is exactly 1 near k = 1, and otherwise 3 % below the layout
                // factor: k 1.5 gives 1.455.
                Estilo.Escala = Math.Abs(k - 1f) < 0.005f ? 1f : k * 0.97f;
                Escalar(lienzo, k);
                lienzo.Size = new Size(Esc(Diseno.Width), Esc(Diseno.Height));
                if (gps != null) ColocarOpciones(hayTomTom, hayRadares, haySave, hayVoces, hayPhoneme);
                // The link keeps a narrower design width, 236 instead of 485, when hayDescargas is
                // true.
                lnkCopia.Width = Esc(hayDescargas ? 236 : 485);
                // The full recalculation runs only with a GPS and no update in progress; otherwise
                // only the info area is adjusted.
                if (gps != null && !trabajando) Recalcular();
                else AjustarInfo(false);
                lienzo.Invalidate(true);
                lienzo.ResumeLayout();
            }
            // Math.Max pins the canvas to the top-left corner when it is larger than the client
            // area. This runs on every call, rescaled or not.
            var pos = new Point(Math.Max(0, (ClientSize.Width - lienzo.Width) / 2), Math.Max(0, (ClientSize.Height - lienzo.Height) / 2));
            if (lienzo.Location != pos) lienzo.Location = pos;
        }
        /// <summary>
        /// Entry point of the main update button. Each check below can stop the process, and only a
        /// press that passes all of them reaches ActualizarAhora.
        /// </summary>
        private void Empezar()
        {
            // Ignored with no device or while an update is already running.
            if (gps == null || trabajando) return;
            // A blocking new version replaces the update with the version notice.
            if (Novedad.Bloquea) { AbrirNovedad(); return; }
            // In automatic mode the "already up to date" question is skipped. Otherwise the
            // default button is No, so pressing Enter leaves the device as it is.
            if (!op.Auto && (yaActualizado || (mapasAlDia && radaresAlDia && zonasQueFaltan.Count == 0)))
            {
                Registro.Escribir("El cliente pulsa ACTUALIZAR con el GPS ya al dia");
                if (MessageBox.Show(this, "Tu GPS ya está actualizado: no necesitas hacer nada.\n\n" + (yaActualizado
                        ? "Tiene puesto todo lo que se le iba a poner" + (fechaPuesto.Length > 0 ? ", desde el " + fechaPuesto : "") + "."
                        : "Tiene los mapas " + gps.Version8 + " y los radares " + versionRadares + ", que son los de esta actualización.")
                    + "\n\nSi le falta algún país, márcalo en «Opciones avanzadas» y vuelve a pulsar.\n\n¿Quieres volver a ponérselo todo igual de todas formas? Tardará un buen rato.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { Registro.Escribir("El cliente lo deja como esta"); return; }
                Registro.Escribir("El cliente quiere volver a ponerselo todo igual");
            }

            // POI, radares o «Configuración»: el cliente dice en cuáles de
            // sus programas se dejan
            if (rbSoloPoi.Checked && !op.Auto)
            {
                // Only rows whose chosen POI item has a non-empty Producto count. Their labels
                // show that item next to the program name.
                var conPoi = filasPoi.Where(f => ((ItemPoi)f.Value.SelectedItem).Producto != "").ToList();
                if (conPoi.Count == 0)
                {
                    MessageBox.Show(this, "Ningún programa tiene POI para poner.\n\nEn «Opciones avanzadas» elige qué POI quieres en cada programa (autocaravana, camión o autobús) y vuelve a pulsar Actualizar.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The list passed in here is built from the rows with POI, not from every program.
                var elegidos = ElegirProgramas("POI nuevos", "Marca los programas donde quieres poner los POI nuevos (el tipo es el que sale al lado; se cambia en Opciones avanzadas).\nLos que tengan ahora se guardan en la copia de tu ordenador.",
                    conPoi.Select(f => new KeyValuePair<string, string>(f.Key.Nombre, f.Key.Nombre + "   ·   " + f.Value.SelectedItem)).ToList());
                if (elegidos == null) return; // canceló: no hace nada
                // The choice is kept on the form before LeerEleccion runs below.
                programasSolo = elegidos;
            }
            if ((rbSoloRadares.Checked || rbSoloSave.Checked) && !op.Auto)
            {
                // Radar-only and settings-only modes share one list of every program; only the
                // wording differs.
                var explica = rbSoloRadares.Checked
                    ? "Marca los programas del GPS donde quieres poner los radares nuevos.\nSe quitan los radares viejos y se ponen los de 2025.Q4; los tuyos propios se respetan."
                    : "Marca los programas del GPS donde quieres dejar la configuración nueva.\nTus favoritos se guardan en el ordenador y se devuelven al terminar.";
                var elegidos = ElegirProgramas(rbSoloRadares.Checked ? "Radares nuevos" : "Configuración nueva", explica);
                if (elegidos == null) return; // canceló: no hace nada
                programasSolo = elegidos;
            }

            // act is rebuilt from the current controls on every press, and the leftover-files list
            // is copied into it.
            act = LeerEleccion();
            act.SobrantesQueEstorban = sobrantesQueEstorban;
            if (programasSolo != null && (rbSoloRadares.Checked || rbSoloSave.Checked || rbSoloPoi.Checked))
                Registro.Escribir("Programas elegidos: " + string.Join(", ", programasSolo));

            // Solo la Base marcada: avisar si el GPS se va a quedar sin los países que tiene
            tarjetaDestino = null;
            // "Base only" means no zone other than "0-base"; an empty zone list also counts as
            // base only.
            if (rbZonas.Checked && act != null && !act.Zonas.Any(z => z != "0-base"))
            {
                List<ZonaEnGps> quedan;
                // If reading the device's zones fails, it is treated as having none, and the
                // warning is skipped.
                try { quedan = QuitarPaises.Zonas(gps); } catch { quedan = new List<ZonaEnGps>(); }
                if (quedan.Count > 0)
                {
                    var tiene = string.Join(", ", quedan.Select(z => z.Texto));
                    Registro.Escribir("Solo la Base marcada y el GPS tiene: " + tiene);
                    // Automatic mode only logs the warning and carries on.
                    if (op.Auto) Registro.Escribir("AVISO: en automatico se sigue, el GPS se quedara sin los mapas de esos paises");
                    else if (MessageBox.Show(this, "Has marcado solo la Base, sin ningún país.\n\nTu GPS tiene ahora los mapas de: " + tiene + ".\n\nSi sigues, esos mapas se quitan y el GPS se queda sin poder navegar por ningún país. Se guardan en la copia de tu ordenador, pero tendrías que volver a actualizar para recuperarlos.\n\nLo normal es elegir «Mapas de Europa de tu EvvoMex», o marcar los países que quieras en «Opciones avanzadas».\n\n¿Seguir de todas formas solo con la Base?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    { Registro.Escribir("El cliente para: iba a quedarse solo con la Base"); AbrirAvanzadas(); return; }
                    else Registro.Escribir("El cliente sigue solo con la Base, avisado");
                }
            }

            string cuantoQueda;
            // The battery check happens only when someone can answer it; automatic runs skip it.
            if (!op.Auto && ConLaBateria(out cuantoQueda))
            {
                Registro.Escribir("El ordenador va con bateria. " + (cuantoQueda.Length > 0 ? cuantoQueda : "No dice cuanto le queda."));
                if (MessageBox.Show(this, "Tu ordenador está funcionando con la batería, sin enchufar.\n\n"
                        + (cuantoQueda.Length > 0 ? cuantoQueda + "\n\n" : "")
                        + "Actualizar el GPS puede llevar 20 minutos o más copiando por el cable. Si el ordenador se apaga a mitad, hay que empezar de nuevo.\n\nLo mejor es enchufarlo a la corriente y volver a pulsar ACTUALIZAR MI GPS.\n\n¿Seguir de todas formas con la batería?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { Registro.Escribir("El cliente para para enchufar el ordenador"); return; }
                Registro.Escribir("El cliente sigue con la bateria");
            }

            // Instalar en la tarjeta de memoria: se copia el GPS a la tarjeta y se actualiza allí.
            if (chkTarjeta.Checked)
            {
                // Answering No restores the idle screen by hand: buttons, the card and the cancel
                // button go back to their resting state before returning.
                if (gps.TienePal && MessageBox.Show(this, "Tu GPS lleva el programa X-13 P y has marcado instalar en la tarjeta de memoria.\n\nEl X-13 P NO funciona desde la tarjeta: sus mapas tienen que estar en la memoria interna del GPS. Si sigues, ese programa se quedará sin poder abrir los mapas.\n\n¿Seguir de todas formas?",
                        "Instalar en la tarjeta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    Registro.Escribir("El cliente no sigue: X-13 P con la tarjeta marcada");
                    trabajando = false; BotonPrincipal(0);
                    btnAvanzadas.Enabled = btnBuscar.Enabled = lnkCarpeta.Enabled = true;
                    btnQuitarPaises.Enabled = (gps != null);
                    btnQuitarPaises.Visible = true;
                    cardAct.Enabled = true;
                    btnCancelar.Visible = false;
                    Recalcular();
                    return;
                }
                // Without a detected card the process stops with a message that tells the user how
                // to make it appear.
                tarjetaDestino = ElegirTarjeta();
                if (tarjetaDestino == null) { Fallo("No veo ninguna tarjeta de memoria. Mete la tarjeta en el GPS, espera a que salga como otra unidad en 'Este equipo' y vuelve a intentarlo."); return; }

                // Card space needed is the size of the GPS tree minus what Tarjeta.EsMapasViejos
                // filters out, plus the new packages.
                var memoria = Tarjeta.Tamano(gps.Raiz, Tarjeta.EsMapasViejos) + act.BytesNuevos();
                long libreT = 0, libreOrd = 0;
                try { libreT = new DriveInfo(Path.GetPathRoot(tarjetaDestino)).AvailableFreeSpace; } catch {}
                try { libreOrd = new DriveInfo(Path.GetPathRoot(Registro.Carpeta)).AvailableFreeSpace; } catch {}
                // A free space of 0 means DriveInfo failed, so the check is skipped rather than
                // blocking; 30 MB is kept as a margin above the size of the programs and the new
                // packages.
                if (libreT > 0 && libreT < memoria + Actualizacion.Margen)
                { Fallo("La tarjeta no tiene sitio: hacen falta " + Util.Tam(memoria) + " y solo hay " + Util.Tam(libreT) + ". Pon una tarjeta más grande o formatéala."); return; }
                // On the card route the computer only needs room for the download, since no backup
                // of the internal memory is made.
                var necesitaOrd = act.BytesPorDescargar();
                if (libreOrd > 0 && libreOrd < necesitaOrd + Actualizacion.Margen)
                { Fallo("No hay sitio en el ordenador para la descarga: hacen falta " + Util.Tam(necesitaOrd) + " y hay " + Util.Tam(libreOrd) + " libres."); return; }
                act.CopiaMapas = false; // la memoria interna no se toca: no hace falta copia de los mapas viejos

                if (!op.Auto)
                {
                    var etiqueta = "";
                    // The volume label is shown only to help the user recognise the card; a
                    // failure leaves it out.
                    try { etiqueta = (new DriveInfo(Path.GetPathRoot(tarjetaDestino)).VolumeLabel ?? "").Trim(); } catch {}
                    var msg = "INSTALAR EN LA TARJETA " + tarjetaDestino + (etiqueta.Length > 0 ? " (" + etiqueta + ")" : "") + ":\n\n"
                        + "   1. Copiar TODO el GPS a la tarjeta (todos los programas). Puede tardar.\n"
                        + "   2. Dejar la tarjeta preparada (SDMMC).\n"
                        + "   3. Descargar " + Util.Tam(act.BytesNuevos()) + " e instalar los mapas nuevos en la tarjeta.\n\n"
                        + "La memoria interna NO se toca. Lo que haya en la tarjeta se sobrescribe.\n"
                        + "No desconectes el GPS ni apagues el ordenador hasta que ponga GPS ACTUALIZADO.\n\n¿Empezar?";
                    if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
                // The card route ends here, so the computer-space and backup checks below apply
                // only to updates of internal memory.
                ActualizarAhora();
                return;
            }

            // Download space is checked on the drive of Registro.Carpeta, and the backup on the
            // drive of the user profile. Unlike on the card route, a DriveInfo failure here is not
            // caught.
            var bytesNecesarios = act.BytesPorDescargar();
            var bytesCopiaSaves = act.BytesCopiaSaves();
            var bytesQueSeQuitan = act.BytesQueSeQuitan();
            var carpetaOrd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            long libreOrdenador = new DriveInfo(Path.GetPathRoot(Registro.Carpeta)).AvailableFreeSpace;
            long libreCopiaOrdenador = new DriveInfo(Path.GetPathRoot(carpetaOrd)).AvailableFreeSpace;
            if (libreOrdenador < bytesNecesarios + Actualizacion.Margen)
            { Fallo("No hay sitio en el ordenador para la descarga: hacen falta " + Util.Tam(bytesNecesarios) + " y hay " + Util.Tam(libreOrdenador) + " libres."); return; }
            // When both folders are on one drive, the download is subtracted before the backup
            // space is worked out.
            var mismoDisco = string.Equals(Path.GetPathRoot(carpetaOrd), Path.GetPathRoot(Registro.Carpeta), StringComparison.OrdinalIgnoreCase);
            // Example on one drive: 10 GB free, a 3 GB download, 0.2 GB of saves and the margin
            // leave about 6.77 GB. Old maps of 5 GB would fit, and 8 GB would not.
            long libreParaCopia = (mismoDisco ? libreCopiaOrdenador - bytesNecesarios : libreCopiaOrdenador) - bytesCopiaSaves - Actualizacion.Margen;
            // A negative result means even the settings backup does not fit, so the process stops.
            if (libreParaCopia < 0) { Fallo("No hay sitio en el ordenador ni para la copia de tu configuración."); return; }
            // The map backup is made only when it fits and op.SinCopiaMapas is not set.
            act.CopiaMapas = libreParaCopia >= bytesQueSeQuitan && !op.SinCopiaMapas;

            if (!op.Auto)
            {
                // The question is asked only when space rules the backup out, not when the option
                // turned it off.
                if (libreParaCopia < bytesQueSeQuitan)
                {
                    if (MessageBox.Show(this, "No hay sitio en el ordenador para guardar una copia de los mapas viejos (" + Util.Tam(bytesQueSeQuitan) + ").\n\n"
                            + "Tus favoritos y tu configuración sí se guardan.\n\n¿Seguir sin copia de los mapas viejos?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
                if (act.PalSinLicencia())
                {
                    // X-13 P: los mapas nuevos necesitan licencia y no tiene. Se le deja elegir
                    // a él: no pasar de tenerlo a no tenerlo sin saber que ha pasado.
                    var mapasNuevos = ""; Catalogo.VersionMapas.TryGetValue("igo8", out mapasNuevos);
                    var mapasConLicencia = ""; Catalogo.VersionMapas.TryGetValue("licencia_pal", out mapasConLicencia);
                    var queHace = MessageBox.Show(this,
                        "TU X-13 P DEJARÁ DE FUNCIONAR\n\n"
                        + "Los mapas " + Util.VersionBonita(mapasNuevos) + " necesitan una licencia del fabricante del navegador que el X-13 P no tiene. "
                        + "No depende de nosotros y no sabemos cuándo llegará: la mandan muy de tarde en tarde.\n\n"
                        + "Lo hemos comprobado en un GPS: con estos mapas el X-13 P no arranca. Los demás programas de tu GPS funcionarán con normalidad.\n\n"
                        + "Los mapas que tienes ahora, " + Util.VersionBonita(mapasConLicencia) + ", SÍ tienen licencia y el X-13 P va bien.\n\n"
                        + "   SÍ  ·  actualizar igual (el X-13 P dejará de funcionar)\n"
                        + "   NO  ·  dejar los mapas como están y poner solo lo demás\n"
                        + "   CANCELAR  ·  no hacer nada",
                        Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    // Cancel stops everything; Yes goes on with the same choice; No switches to
                    // leaving the maps alone.
                    if (queHace == DialogResult.Cancel) return;
                    if (queHace == DialogResult.No)
                    {
                        Registro.Escribir("Pal sin licencia: el cliente deja los mapas como estan");
                        rbNada.Checked = true; Recalcular();
                        // The fresh object does not carry the leftover-files list, so it is set
                        // again on the next line.
                        act = LeerEleccion(); // el tamaño era de la otra elección
                        act.SobrantesQueEstorban = sobrantesQueEstorban;
                    }
                    else Registro.Escribir("Pal sin licencia: el cliente actualiza igual");
                }
                // The summary is built from the flags of act as it stands now, so it reflects a
                // switch to "no maps" made just above.
                string mision = "Se va a actualizar tu GPS:\n\n"
                    + "   1. Descargar " + Util.Tam(act.BytesNuevos()) + " y comprobar que llega entero\n"
                    + "   2. Guardar en tu ordenador una copia de " + (act.CopiaMapas ? "tus mapas viejos, " : "") + "tus favoritos y tu configuración\n"
                    + (act.SinMapas ? "   3. Sin tocar los mapas\n" : "   3. Preparar los mapas nuevos en el GPS y cambiarlos por los viejos\n")
                    + (act.Radares ? "   · Poner los radares nuevos " + EnProgramas(act.ProgramasRadares) + "\n" : "")
                    + (act.SaveLimpio ? "   · Dejar la configuración nueva " + EnProgramas(act.ProgramasSave) + " (tus favoritos se devuelven)\n" : "")
                    + (act.Voces ? "   · Poner las voces nuevas\n" : "")
                    + (act.Phoneme ? "   · Quitar los phoneme viejos\n" : "")
                    + (act.Poi ? "   · Poner los POI de " + act.ResumenPoi() + "\n     (los que tengas quedan en la copia)\n" : "")
                    + (act.ConNuestrosPuntos ? "   · Poner nuestros puntos (áreas y lugares de Cartoviaje)\n" : "")
                    + (gps.TienePal ? (act.PalSinLicencia()
                        ? "   · OJO: el X-13 P se quedará sin abrir los mapas (falta su licencia)\n"
                        : "   · Poner la licencia del X-13 P\n") : "")
                    + "   4. Verificar en el GPS que todo ha llegado bien\n\n"
                    + "No desconectes el GPS ni apagues el ordenador hasta que ponga GPS ACTUALIZADO.\n\n¿Empezar?";
                if (MessageBox.Show(this, mision, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // Only reached once every check and question above has passed.
            ActualizarAhora();
        }

        /// <summary>
        /// Clones the device onto the card, leaving out what Tarjeta.EsMapasViejos selects, since
        /// new maps are downloaded later. It then marks the card as SDMMC and searches for the GPS
        /// on the card alone. act.Gps is replaced by the copy found there, so later steps work on
        /// the card. If none is found it throws with a message meant for the user.
        /// </summary>
        private void PrepararTarjeta()
        {
            act.Paso("Copiando los programas a la tarjeta " + tarjetaDestino + " (los mapas se bajan nuevos después)");
            var lleva = Tarjeta.Tamano(gps.Raiz, Tarjeta.EsMapasViejos);
            // The total is measured with the same filter as the copy, so progress can reach the
            // full amount.
            var copia = new CopiaATarjeta { total = lleva, ventana = this };
            // CopiaATarjeta adds up each copied file and reports it through act.Avance; cancelling
            // is read through act.Cancelar while the copy runs.
            Tarjeta.Clonar(gps.Raiz, tarjetaDestino, Tarjeta.EsMapasViejos, copia.Copiado, () => act.Cancelar);
            act.Paso("Dejando la tarjeta preparada (SDMMC)");
            var sys = Tarjeta.PonerSdmmc(tarjetaDestino);
            Registro.Escribir("Clonado " + Util.Tam(copia.hecho) + " a la tarjeta y " + sys + " SYS puestos en SDMMC");
            var tarjetaGps = Detector.Buscar(new List<string> { tarjetaDestino });
            if (tarjetaGps.Count == 0) throw new Exception("He copiado todo a la tarjeta, pero luego no reconozco el GPS en ella. Escríbenos por WhatsApp: 600 000 000");
            act.Gps = tarjetaGps[0];
            Registro.Escribir("La actualizacion seguira sobre la tarjeta: " + act.Gps.Igo8);
        }

        /// <summary>
        /// Cancels only while an update is running. trabajando is checked again after the
        /// confirmation, because the update may have finished while the dialog was open.
        /// </summary>
        private void CancelarActualizacion()
        {
            if (!trabajando || act == null) return;
            if (!ConfirmarCancelar()) return;
            if (!trabajando) return;
            // PedirCancelar refuses once the maps are being written. The user is then told to wait
            // instead.
            if (act.PedirCancelar())
            {
                Registro.Escribir("El cliente ha pulsado Cancelar");
                // The button is disabled so a second cancel request cannot be sent while the first
                // is handled.
                btnCancelar.Text = "Cancelando…";
                btnCancelar.Enabled = false;
                lblEstado.Text = "Cancelando la actualización…";
            }
            else MessageBox.Show(this, "Ya se están poniendo los mapas en el GPS y pararlo a medias lo dejaría mal.\nEspera a que termine, sin desconectar el GPS.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // El aviso de versión nueva: en verde, o en rojo si esta ya no vale o está
        // retirada, y entonces se abre solo.
        private void PonerNovedad()
        {
            // Does nothing unless there is a notice to show.
            if (!Novedad.HayQueAvisar) return;
            // Blocked or withdrawn versions get the red button and the notice opens by itself;
            // otherwise the button is green and names the new version.
            var duro = Novedad.Bloquea || Novedad.EstaRetirada;
            btnNovedad.Text = duro ? "Cambiar de versión" : "Versión nueva " + Novedad.Nueva;
            btnNovedad.BackColor = duro ? Rojo : Verde;
            // The button's container is shown, not just the button, since it starts hidden.
            btnNovedad.Parent.Visible = true;
            ayuda.SetToolTip(btnNovedad, "Pulsa para ver qué cambia y bajarla. Tu programa de ahora no se toca.");
            // A blocking version also replaces the result area with a red message, so the reason
            // the update cannot run stays visible.
            if (Novedad.Bloquea)
                Resultado(Rojo, "ESTA VERSIÓN YA NO VALE",
                    "Esta versión del programa (3.5) ya no funciona con el servidor. Pulsa arriba \"Cambiar de versión\": en un minuto tienes la nueva.");
            if (duro) AbrirNovedad();
        }
    }
}
