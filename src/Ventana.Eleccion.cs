/*
 * Turns the window's options into an update plan, checks whether that plan fits on the GPS, and
 * offers ways to free space when it doesn't. Recalcular is the central refresh: it builds the plan
 * with LeerEleccion, compares the plan's new and replaced bytes with the free space, and sets the
 * space text, the warning, the title and whether the update button is enabled. The dialogs for
 * removing countries or unused map folders do their deleting on a BackgroundWorker while a close
 * guard keeps them open. When that work ends, they re-read the GPS and call DatoEspacio and
 * Recalcular so the window shows what is left. The methods share the fields gps, sobrantes,
 * haySobrantes, avisoNoCabe and trabajando. EmpezarAuto sets the same controls from command-line
 * options, calls Recalcular, and then starts only if the update button ended up enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EvvoMex
{
    /// <summary>Ventana principal: la elección, el espacio, hacer sitio y los avisos.</summary>
    partial class Ventana : Form
    {
        /// <summary>Avisa de las carpetas que ningún programa usa: se pueden quitar para hacer sitio.</summary>
        void AvisoSobrantes()
        {
            // haySobrantes is kept in step with the list here because Recalcular reads it to
            // decide whether the folders can make the plan fit. It also decides whether the "no
            // cabe" warning is shown or left to this folder warning.
            haySobrantes = sobrantes.Count > 0;
            btnSobrantes.Visible = haySobrantes;
            if (!haySobrantes) return;
            // The total is the sum of every unused folder's size, not only the ones that are in
            // the way. The message wording switches between singular and plural on whether exactly
            // one folder is left.
            long total = sobrantes.Sum(delegate(Sobrante s) { return s.Bytes; });
            bool una = sobrantes.Count == 1;
            lnkCopia.Visible = false;
            Resultado(Ambar, "HAY CARPETAS QUE SOBRAN EN EL GPS", (una ? "Una carpeta de mapas que no usa ningún programa ocupa " : sobrantes.Count + " carpetas de mapas que no usa ningún programa ocupan ") + Util.Tam(total) + ".\n"
                + "Si te falta sitio, puedes quitarl" + (una ? "a" : "as") + ": ningún programa de tu GPS l" + (una ? "a" : "as") + " usa. "
                + "Si tienes sitio de sobra, déjal" + (una ? "a" : "as") + ": la actualización funciona igual.");
        }

        /// <summary>Pantalla para hacer sitio: quitar países y, si hay carpetas sobrantes, quitarlas.</summary>
        void AbrirQuitarPaises()
        {
            // Does nothing while an update is running, so files on the GPS are not deleted while
            // they are being written.
            if (trabajando) return;
            // The message boxes and this dialog are owned by the advanced-options window when it
            // is open, so they appear above it instead of behind it.
            var dueno = formAvanzadas.Visible ? (IWin32Window)formAvanzadas : this;
            if (gps == null)
            {
                MessageBox.Show(dueno, "Primero conecta el GPS con el cable y espera a que el programa lo encuentre.\n\n"
                    + "Sin GPS no se puede saber qué mapas tiene ni cuánto sitio libera cada uno.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With no removable zones, this falls back to the unused-folders dialog if there are
            // folders, and otherwise only explains that there is nothing to remove.
            List<ZonaEnGps> zonas = QuitarPaises.Zonas(gps);
            bool hayCarpetas = sobrantes.Count > 0;
            if (zonas.Count == 0)
            {
                if (hayCarpetas) RevisarSobrantes();
                else MessageBox.Show(dueno, "Este GPS solo tiene la Base: no hay países que quitar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When there are unused folders, an amber panel 78 pixels high is placed at the top,
            // and every later control is moved down 90 pixels. For example, the list starts at y
            // 188 instead of 98, and the dialog is 494 pixels high instead of 404.
            int extra = hayCarpetas ? 90 : 0;
            var f = new Form
            {
                Text = "Hacer sitio en el GPS", Font = Font, BackColor = Color.White,
                ClientSize = new Size(610, 404 + extra),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
            };
            if (hayCarpetas)
            {
                var aviso = new Panel { Location = new Point(16, 12), Size = new Size(578, 78), BackColor = Estilo.Suave(Ambar, .9) };
                // Taking the first element is safe here because this branch only runs when
                // sobrantes has at least one entry.
                Sobrante unico = sobrantes[0];
                // A single folder is named by its relative path, plus its map version in brackets
                // when that is known. Several folders are shown only as a count, for example "3
                // carpetas".
                string cuales = sobrantes.Count == 1
                    ? unico.Relativa + (unico.Version != null ? " (mapas " + unico.Version + ")" : "")
                    : sobrantes.Count + " carpetas";
                aviso.Controls.Add(new Label
                {
                    Text = "Esto es lo que te sobra de verdad: "
                        + Util.Tam(sobrantes.Sum(s => s.Bytes)) + " en " + cuales + ".\n"
                        + "Ningún programa de tu GPS " + (sobrantes.Count == 1 ? "la" : "las") + " usa.",
                    Location = new Point(10, 6), Size = new Size(418, 66), ForeColor = Gris
                });
                Button btnSobr = Boton("Quitar eso", 436, 23, 130, 32, Ambar, 9.5f);
                btnSobr.Click += delegate
                {
                    // If QuitarPaises.GpsEnMarcha returns true, the click stops before anything is
                    // deleted.
                    if (QuitarPaises.GpsEnMarcha(gps, f)) return;
                    // CarpetasSobrantes.Quitar returns an error text or null. An error is shown,
                    // but the dialog still closes and the GPS is read again, so the window
                    // reflects whatever was deleted.
                    string error = CarpetasSobrantes.Quitar(sobrantes, null);
                    if (error != null) MessageBox.Show(f, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    f.Close();
                    // The GPS is detected again in the background, and the entry whose Igo8 path
                    // matches the current one, ignoring case, is kept. On the UI thread that entry
                    // is shown with Mostrar, and RevisarSobrantes opens for any folders that are
                    // still there.
                    Procesar(delegate { return Detector.Buscar(new List<string> { gps.Raiz }).First(x => string.Equals(x.Igo8, gps.Igo8, StringComparison.OrdinalIgnoreCase)); },
                        delegate(object res)
                        {
                            Mostrar((Gps)res);
                            RevisarSobrantes();
                        });
                };
                aviso.Controls.Add(btnSobr);
                f.Controls.Add(aviso);
            }
            var lblIzq = new Label
            {
                Text = "Aquí se quitan PAÍSES de los mapas que tu GPS usa ahora, con sus POI y edificios 3D. La Base no se quita nunca.\n"
                    + "Ojo: los que ponen «LOS TUYOS» no son mapas viejos, son los que tienes puestos ahora; si los quitas hay que volver a bajarlos.",
                Location = new Point(16, 12 + extra), Size = new Size(578, 80), ForeColor = Gris
            };
            var lista = new CheckedListBox { Location = new Point(16, 98 + extra), Size = new Size(578, 190), CheckOnClick = true, Font = new Font("Segoe UI", 10f) };
            foreach (ZonaEnGps z in zonas) lista.Items.Add(z, false);
            Barra barraF = new Barra { Location = new Point(16, 296 + extra), Size = new Size(578, 10), Visible = false };
            Label estado = new Label { Text = "", Location = new Point(16, 310 + extra), Size = new Size(578, 22), ForeColor = Gris };
            Button quitar = Boton("Quitar las marcadas", 16, 340 + extra, 285, 42, Rojo, 11f),
                   cerrar = Boton("Cancelar", 309, 340 + extra, 285, 42, GrisClaro, 11f);
            // total adds up the bytes of the checked zones. The remove button is enabled and
            // coloured red only when that sum is above zero, and its caption shows how much would
            // be freed.
            Action total = delegate
            {
                long suman = 0;
                foreach (ZonaEnGps z in lista.CheckedItems) suman += z.Bytes;
                quitar.Enabled = suman > 0;
                quitar.Text = suman > 0 ? "Quitar lo marcado (libera " + Util.Tam(suman) + ")" : "Quitar lo marcado";
                quitar.BackColor = suman > 0 ? Rojo : GrisClaro;
            };
            // ItemCheck fires before CheckedItems changes. BeginInvoke delays total until after
            // the check is applied, so the sum includes the item that was just clicked.
            lista.ItemCheck += delegate { f.BeginInvoke(total); };
            // Called once straight away, so the remove button starts disabled and grey.
            total();
            // quitando blocks closing while removal runs. quitado records whether the removal
            // finished without an error, so the main window can be updated after the dialog
            // closes.
            bool quitando = false, quitado = false;
            f.Controls.AddRange(new Control[] { lblIzq, lista, barraF, estado, quitar, cerrar });
            // While quitando is true, closing is cancelled and the title tells the user to wait.
            // This covers the window's close box as well as the disabled buttons.
            f.FormClosing += delegate(object sc, FormClosingEventArgs ec) { if (quitando) { f.Text = "Estoy quitando mapas, espera un poco..."; ec.Cancel = true; } };
            cerrar.Click += delegate { f.Close(); };
            quitar.Click += delegate
            {
                var marcadas = new List<ZonaEnGps>();
                // The checked zones are copied into a list on the UI thread, so the background
                // work never touches the CheckedListBox.
                foreach (ZonaEnGps z in lista.CheckedItems) marcadas.Add(z);
                long suman = 0; foreach (ZonaEnGps z in marcadas) suman += z.Bytes;
                if (QuitarPaises.GpsEnMarcha(gps, f)) return;
                // The confirmation lists the chosen zones by their Texto and the total they free.
                // Cancel is the default button, so pressing Enter does not delete anything.
                DialogResult ok = MessageBox.Show(f, "Se borran el mapa y los POI de: " + string.Join(", ", marcadas.Select(delegate(ZonaEnGps z) { return z.Texto; }).ToArray())
                    + ".\nSe liberan " + Util.Tam(suman) + " y no se pueden recuperar (habría que bajarlos otra vez).\n\n¿Quitamos estos países?",
                    f.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (ok != DialogResult.OK) return;
                quitando = true;
                // All input is disabled before the worker starts. The only way to end the dialog
                // is then the completion handler.
                quitar.Enabled = false; cerrar.Enabled = false; lista.Enabled = false;
                barraF.Pulsar();
                barraF.Visible = true;
                BackgroundWorker w = new BackgroundWorker { WorkerReportsProgress = true };
                w.DoWork += delegate(object sw, DoWorkEventArgs ev)
                {
                    // The GPS is read again from disk, so the removal works on its current state.
                    // First throws if no detected GPS has the same Igo8 path, and BackgroundWorker
                    // passes that exception on as ev.Error.
                    Gps fresco = Detector.Buscar(new List<string> { gps.Raiz }).First(x => string.Equals(x.Igo8, gps.Igo8, StringComparison.OrdinalIgnoreCase));
                    long liberado = QuitarPaises.Quitar(fresco, marcadas.Select(delegate(ZonaEnGps z) { return z.Id; }),
                        delegate(long h, long t) { try { w.ReportProgress(Util.Pct(h, t), "Quitando: " + Util.Tam(h) + " de " + Util.Tam(t)); } catch { } });
                    // The result text is built from the byte count returned by
                    // QuitarPaises.Quitar, not from the sizes in the list.
                    ev.Result = "Listo: se han liberado " + Util.Tam(liberado) + ".";
                };
                w.ProgressChanged += delegate(object sw, ProgressChangedEventArgs ev)
                {
                    barraF.Value = ev.ProgressPercentage;
                    estado.Text = (string)ev.UserState;
                };
                w.RunWorkerCompleted += delegate(object sw, RunWorkerCompletedEventArgs ev)
                {
                    quitando = false;
                    quitado = ev.Error == null;
                    // On failure the status shows Mensajes.Amigable's text for the exception; on
                    // success it shows the worker's result text. The same text then appears in the
                    // message box.
                    estado.Text = ev.Error != null ? Mensajes.Amigable(ev.Error) : (string)ev.Result;
                    barraF.Visible = false;
                    MessageBox.Show(f, estado.Text, Text, MessageBoxButtons.OK, ev.Error != null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    // quitando is already false at this point, so Close is not cancelled by the
                    // FormClosing guard.
                    f.Close();
                    if (gps == null || ev.Error != null) return;
                    // The remaining zones are read again from the GPS. Each entry in the main zone
                    // list is checked only if it is still on the GPS, and "0-base" is always
                    // checked.
                    HashSet<string> quedan = new HashSet<string>(QuitarPaises.Zonas(gps).Select(delegate(ZonaEnGps z) { return z.Id; }), StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < lstZonas.Items.Count; i++)
                    {
                        string id = ((Zona)lstZonas.Items[i]).Id;
                        lstZonas.SetItemChecked(i, id == "0-base" || quedan.Contains(id));
                    }
                    // The "some zones" choice is selected so the plan matches the reduced set of
                    // countries, and then the space data and the summary are recalculated.
                    rbZonas.Checked = true;
                    DatoEspacio(gps);
                    Recalcular();
                };
                w.RunWorkerAsync();
            };
            // ShowDialog blocks until the dialog closes, and the using block disposes it after
            // that.
            using (f) f.ShowDialog(dueno);
            // After the dialog has closed, the main zone list, the selected option, the space data
            // and the summary are synced again from the GPS when the removal succeeded and a GPS
            // is still connected.
            if (quitado && gps != null)
            {
                HashSet<string> quedan = new HashSet<string>(QuitarPaises.Zonas(gps).Select(delegate(ZonaEnGps z) { return z.Id; }), StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lstZonas.Items.Count; i++)
                {
                    string id = ((Zona)lstZonas.Items[i]).Id;
                    lstZonas.SetItemChecked(i, id == "0-base" || quedan.Contains(id));
                }
                rbZonas.Checked = true;
                DatoEspacio(gps);
                Recalcular();
            }
        }

        /// <summary>Hace lo lento en segundo plano y luego, ya en la ventana, lo que toca con su resultado.</summary>
        async void Procesar(Func<object> enSegundoPlano, Action<object> alAcabar)
        {
            object res;
            // A failure in the background part is logged and the UI part is skipped.
            try { res = await System.Threading.Tasks.Task.Run(enSegundoPlano); }
            catch (Exception e) { Registro.Escribir("Ha fallado el trabajo en segundo plano: " + Mensajes.Tecnico(e)); return; }
            // After the await, the code runs again on the caller's synchronization context, which
            // is the UI thread when the window calls it. So alAcabar can use controls directly.
            alAcabar(res);
        }

        /// <summary>Pantalla con las carpetas que ocupan sitio en el GPS y no las usa nadie: quitar a gusto.</summary>
        void RevisarSobrantes()
        {
            // Nothing to show without a GPS, while an update or a search is running, or when no
            // folder is unused.
            if (gps == null || trabajando || buscando || sobrantes.Count == 0) return;
            var f = new Form
            {
                Text = "Carpetas que sobran en el GPS", Font = Font, BackColor = Color.White,
                ClientSize = new Size(640, 330),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false
            };
            var lbl = new Label
            {
                Text = "Estas carpetas tienen mapas, pero ningún programa del GPS las usa:\n"
                     + "están ahí ocupando sitio y no le sirven de nada.\n"
                     + "Marca las que quieras quitar. Se quitan del GPS y no se pueden recuperar.",
                Location = new Point(16, 12), Size = new Size(608, 62), ForeColor = Gris
            };
            var lista = new CheckedListBox { Location = new Point(16, 80), Size = new Size(608, 132), CheckOnClick = true, Font = new Font("Segoe UI", 10f) };
            foreach (Sobrante s in sobrantes) lista.Items.Add(s, false);
            Barra barraF = new Barra { Location = new Point(16, 224), Size = new Size(608, 10), Visible = false };
            Label estado = new Label { Text = "", Location = new Point(16, 240), Size = new Size(608, 22), ForeColor = Gris };
            Button quitar = Boton("Quitar las marcadas", 16, 274, 300, 42),
                   cerrar = Boton("Ahora no", 324, 274, 300, 42, GrisClaro, 11f);
            Action total = delegate
            {
                long suman = 0;
                // Same deferred total as in the country dialog. Here the button keeps its colour
                // and only its text and enabled state change.
                foreach (Sobrante s in lista.CheckedItems) suman += s.Bytes;
                quitar.Enabled = suman > 0;
                quitar.Text = suman > 0 ? "Quitar lo marcado (libera " + Util.Tam(suman) + ")" : "Quitar lo marcado";
            };
            lista.ItemCheck += delegate { f.BeginInvoke(total); };
            total();
            bool quitando = false;
            f.Controls.AddRange(new Control[] { lbl, lista, barraF, estado, quitar, cerrar });
            // The guard cancels closing while the deletion runs, just as the country dialog does.
            f.FormClosing += delegate(object sc, FormClosingEventArgs ec) { if (quitando) { f.Text = "Estoy quitando las carpetas, espera un poco..."; ec.Cancel = true; } };
            cerrar.Click += delegate { f.Close(); };
            quitar.Click += delegate
            {
                var marcadas = new List<Sobrante>();
                foreach (Sobrante s in lista.CheckedItems) marcadas.Add(s);
                long suman = 0; foreach (Sobrante s in marcadas) suman += s.Bytes;
                if (QuitarPaises.GpsEnMarcha(gps, f)) return;
                DialogResult ok = MessageBox.Show(f, "Se borran " + marcadas.Count + " carpeta(s) de mapas que ningún programa usa, y se libera " + Util.Tam(suman) + ".\n\n"
                    + "Solo toca carpetas que estén huérfanas: las que usa Sygic, TomTom, ergon o igo9 no se miran.\n"
                    + "Si más adelante falta algo, vuelve a bajarlo y ya está.\n\n¿Las quitamos?",
                    f.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (ok != DialogResult.OK) return;
                quitando = true;
                quitar.Enabled = false; cerrar.Enabled = false; lista.Enabled = false;
                barraF.Pulsar();
                barraF.Visible = true;
                BackgroundWorker w = new BackgroundWorker();
                w.DoWork += delegate(object sw, DoWorkEventArgs ev)
                {
                    // The error text from CarpetasSobrantes.Quitar is turned into an exception, so
                    // it reaches RunWorkerCompleted as ev.Error.
                    string p = CarpetasSobrantes.Quitar(marcadas, null);
                    if (p != null) throw new ApplicationException(p);
                    ev.Result = marcadas.Count;
                };
                w.RunWorkerCompleted += delegate(object sw, RunWorkerCompletedEventArgs ev)
                {
                    quitando = false;
                    // The freed size in the success text is the total computed at click time from
                    // the chosen folders.
                    estado.Text = ev.Error != null ? Mensajes.Amigable(ev.Error) : "Listo: mapas de esas carpetas quitados, se han liberado " + Util.Tam(suman) + ".";
                    barraF.Visible = false;
                    MessageBox.Show(f, estado.Text, Text, MessageBoxButtons.OK, ev.Error != null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    f.Close();
                    if (gps == null || ev.Error != null) return;
                    // The folders are scanned again after deleting, because only some may have
                    // been chosen or some deletes may have failed.
                    sobrantes = Detector.Sobrantes(gps.Raiz);
                    if (sobrantes.Count == 0)
                    {
                        haySobrantes = false;
                        btnSobrantes.Visible = false;
                        // When no unused folder is left, the folder warning is replaced with the
                        // normal ready text.
                        Resultado(GrisClaro, "", "Todo preparado para comenzar. Pulsa ACTUALIZAR MI GPS cuando quieras.\nNo desconectes el GPS mientras se actualiza.");
                    }
                    else
                    {
                        AvisoSobrantes();
                    }
                    DatoEspacio(gps);
                    Recalcular();
                };
                w.RunWorkerAsync();
            };
            using (f) f.ShowDialog(this);
            // This runs after every close, including "Ahora no" and a successful delete. The scan
            // and refresh are skipped if the GPS has gone or an update has started.
            if (gps == null || trabajando) return;
            sobrantes = Detector.Sobrantes(gps.Raiz);
            if (sobrantes.Count == 0)
            {
                haySobrantes = false;
                btnSobrantes.Visible = false;
                Resultado(GrisClaro, "", "Todo preparado para comenzar. Pulsa ACTUALIZAR MI GPS cuando quieras.\nNo desconectes el GPS mientras se actualiza.");
            }
            else
            {
                AvisoSobrantes();
            }
            DatoEspacio(gps);
            Recalcular();
        }

        /// <summary>Lee todas las casillas y las junta en lo que pide Actualizacion.Aplicar: el plan completo de una vez.</summary>
        Actualizacion LeerEleccion()
        {
            // The three "solo" options are mutually exclusive modes. Any of them turns off maps
            // and every other extra, and leaves only its own item on.
            bool soloRadar = rbSoloRadares.Checked, soloSave = rbSoloSave.Checked, soloPoi = rbSoloPoi.Checked;
            bool soloUnos = soloRadar || soloSave || soloPoi;
            // gps must not be null here, because Memoria and Uuid are read from its root. For
            // example, with rbSoloRadares checked: SinMapas is true, Radares is true, TomTom,
            // SaveLimpio, Voces and Phoneme are false, and ProgramasRadares is programasSolo.
            var plan = new Actualizacion
            {
                Gps = gps,
                Memoria = Pedido.IdMemoria(gps.Raiz),
                Uuid = Pedido.UuidVolumen(gps.Raiz),
                Completo = rbCompleto.Checked,
                SinMapas = rbNada.Checked || soloUnos,
                TomTom = !soloUnos && hayTomTom && chkTomTom.Enabled && chkTomTom.Checked,
                SaveLimpio = soloSave || (!soloUnos && haySave && chkSave.Checked), Radares = soloRadar || (!soloUnos && hayRadares && chkRadares.Checked),
                Voces = !soloUnos && hayVoces && chkVoces.Checked, Phoneme = !soloUnos && hayPhoneme && chkPhoneme.Checked,
                ProgramasRadares = soloRadar ? programasSolo : null,
                ProgramasSave = soloSave ? programasSolo : null,
                SoloUnosProgramas = soloUnos,
                Montaje = op.Montaje
            };
            // Zones are added only in "some zones" mode. With the complete option, the list stays
            // empty and Completo is used instead.
            if (rbZonas.Checked)
                foreach (Zona z in lstZonas.CheckedItems) plan.Zonas.Add(z.Id);
            // Every program of the GPS starts with an empty product, which means no POI for it.
            // The loop below overwrites this only for programs that get a selection.
            foreach (ProgramaGps p in gps.Programas) plan.PoiElegido[p.Nombre] = "";
            if (hayPoi && (!soloUnos || soloPoi))
                foreach (KeyValuePair<ProgramaGps, ComboBox> k in filasPoi)
                    if (!soloPoi || programasSolo == null || programasSolo.Contains(k.Key.Nombre))
                        plan.PoiElegido[k.Key.Nombre] = ((ItemPoi)k.Value.SelectedItem).Producto;
            // Poi is true when at least one program ended up with a non-empty product.
            plan.Poi = plan.PoiElegido.Values.Any(delegate(string x) { return x != ""; });
            return plan;
        }

        /// <summary>La unidad que puede ser la tarjeta: cualquiera menos la del GPS; si hay varias, se pregunta.</summary>
        string ElegirTarjeta()
        {
            // The drive that holds the GPS program folder is left out. Every other drive reported
            // by Detector.Unidades can be the card.
            string excluir = Path.GetPathRoot(gps.Igo8);
            List<string> quitables = Detector.Unidades()
                .Where(u => !string.Equals(Path.GetPathRoot(u), excluir, StringComparison.OrdinalIgnoreCase)).ToList();
            // Returns null when there is no other drive. With exactly one, that drive is returned
            // without asking.
            if (quitables.Count == 0) return null;
            if (quitables.Count == 1) return quitables[0];
            // Más de una unidad: preguntar cuál es la tarjeta.
            using (Form f = new Form
            {
                Text = "¿Cuál es la tarjeta?", Font = Font, BackColor = Color.White,
                ClientSize = new Size(560, 220), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false
            })
            {
                Label lbl = new Label
                {
                    Text = "Elige la unidad de la tarjeta de memoria (se copiará todo ahí):",
                    Location = new Point(16, 12), Size = new Size(528, 22), ForeColor = Gris
                };
                ListBox lb = new ListBox { Location = new Point(16, 40), Size = new Size(528, 120), Font = new Font("Segoe UI", 10f) };
                foreach (string u in quitables)
                {
                    string etiqueta = "";
                    // The volume label and size are added when DriveInfo can read them. If reading
                    // fails, the entry shows only the path.
                    try { DriveInfo d = new DriveInfo(Path.GetPathRoot(u)); etiqueta = (d.VolumeLabel ?? "").Trim() + "  " + Util.Tam(d.TotalSize); }
                    catch { }
                    lb.Items.Add(u + "   " + etiqueta);
                }
                lb.SelectedIndex = 0;
                Button ok = Boton("Esta es la tarjeta", 16, 168, 528, 40);
                ok.DialogResult = DialogResult.OK;
                f.Controls.AddRange(new Control[] { lbl, lb, ok });
                f.AcceptButton = ok;
                // The list items were added in the same order as quitables, so the selected index
                // picks the matching path. Closing the dialog any way other than the button
                // returns null.
                return f.ShowDialog(this) == DialogResult.OK && lb.SelectedIndex >= 0 ? quitables[lb.SelectedIndex] : null;
            }
        }

        /// <summary>Vuelve a calcular a ojo, sin leer nada: el cuadro de abajo y si «Actualizar el GPS» se enciende.</summary>
        void Recalcular()
        {
            // Does nothing without a GPS or while an update is running, so the update's progress
            // display is not overwritten.
            if (gps == null || trabajando) return;
            BotonPrincipal(0);
            // El resumen de POI es barato de calcular y no altera el cálculo de espacio.
            string poiTexto = null;
            if (hayPoi) { Actualizacion eleccion = LeerEleccion(); poiTexto = eleccion.Poi ? "POI nuevos: " + Agrupar(eleccion.ResumenPoi()) : "POI: no se tocan"; }
            lblPoiResumen.Text = poiTexto ?? "";
            // The POI summary is hidden on a GPS with TienePal, even when it has text.
            lblPoiResumen.Visible = poiTexto != null && !gps.TienePal;
            // Si se instala en la tarjeta, el espacio del GPS no se calcula: se copia todo a la tarjeta.
            if (chkTarjeta.Checked)
            {
                // El X-13 P no funciona desde la tarjeta.
                bool choca = gps.TienePal;
                // In card mode, free space is not checked and the update button is always enabled.
                // With TienePal the text becomes a red warning and the title turns amber, but the
                // button is not disabled.
                lblEspacio.ForeColor = choca ? Rojo : Ambar;
                lblEspacio.Text = choca
                    ? "OJO: tu GPS lleva el programa X-13 P, y ese NO funciona desde la tarjeta: sus mapas tienen que ir en la memoria interna.\n"
                      + "Quita la marca de «Instalar en la tarjeta de memoria» en Opciones avanzadas."
                    : "Se copiará TODO a la tarjeta de memoria y se instalarán ahí los mapas. La memoria interna no se toca.";
                btnActualizar.Enabled = true;
                TituloGps(choca ? Ambar : Verde, choca ? "REVISA LA TARJETA" : "GPS LISTO PARA ACTUALIZAR");
                AjustarInfo(gps.TienePal);
                return;
            }
            try
            {
                Actualizacion plan = LeerEleccion();
                // Bytes the plan downloads, and bytes of older maps it replaces, which are freed
                // during the update.
                long necesitado = plan.BytesNuevos();
                long sustituido = plan.BytesQueSeQuitan();
                long libre = Ficheros.LibreEn(gps.Igo8);
                // The plan fits only if free space plus what it replaces covers the new bytes plus
                // the 30 MiB of Actualizacion.Margen. Example: 2 GiB free, 1 GiB
                // replaced and 2.9 GiB needed gives 3 GiB against 2.9 GiB + 30 MiB, so it fits.
                bool cabe = libre + sustituido >= necesitado + Actualizacion.Margen;
                // Carpetas que sobran: si quitándolas sí cabe, se quitan al actualizar.
                long quitableSobrante = haySobrantes ? sobrantes.Sum(delegate(Sobrante x) { return x.Bytes; }) : 0;
                // The unused folders are counted only when the plan would not fit without them and
                // fits with them. For example: 1 GiB free, 1 GiB replaced, 2 GiB needed and 200
                // MiB of folders. 2 GiB is short of 2 GiB plus 30 MiB, but 2.2 GiB is enough.
                bool dejasSobr = !cabe && quitableSobrante > 0 && libre + sustituido + quitableSobrante >= necesitado + Actualizacion.Margen;
                // sobrantesQueEstorban holds the whole folder list only when the folders are
                // needed for the plan to fit. Otherwise it is an empty list.
                sobrantesQueEstorban = dejasSobr ? sobrantes : new List<Sobrante>();
                // From here on the folders count as replaced space, so both the shortfall and the
                // "Se sustituyen" figure include them.
                if (dejasSobr) { cabe = true; sustituido += quitableSobrante; }
                // The shortfall is the needed bytes plus the margin, minus free and replaced
                // space. For example, 3 GiB needed with 2 GiB free and nothing replaced gives
                // about 1 GiB plus 30 MiB. The text is used only when the plan does not fit.
                string faltan = Util.Tam(necesitado + Actualizacion.Margen - libre - sustituido);
                // The second piece of advice depends on the current choices: turn off the TomTom
                // maps if they are included, keep fewer countries in zone mode, or otherwise
                // switch to zone mode.
                string consejo = "Pulsa el botón «Hacer sitio en el GPS», aquí abajo, y quita los países por los que no conduzcas. Así liberas espacio en tu GPS para poder instalar los nuevos.\n"
                    + (plan.TomTom ? "También puedes quitar la marca de «Mapas de Europa de los X-14 A y B»."
                    : rbZonas.Checked ? "También puedes dejar menos países en «Opciones avanzadas»."
                    : "También puedes marcar «Solo algunas zonas» y dejar solo los países que uses: ocupa mucho menos y el GPS va igual.");
                if (haySobrantes)
                    consejo += " O quita las carpetas que sobran (" + Util.Tam(sobrantes.Sum(delegate(Sobrante s) { return s.Bytes; })) + ").";
                string elSitio = "Haz sitio con el botón de aquí abajo.";
                if (hayTomTom)
                    chkTomTom.Detalle = Util.Tam(Actualizacion.BytesIgo9(plan.Completo, plan.Zonas));
                // Si ya tiene todo puesto, se avisa antes de empezar.
                yaActualizado = plan.YaEstaTodoPuesto(puestoEnGps);
                lblEspacio.ForeColor = cabe ? GrisClaro : Rojo;
                // The second line of the space text is picked in priority order: not enough space,
                // everything already installed, maps current with no missing zones, maps current
                // with missing zones, fits only by removing the unused folders, and otherwise
                // plain room.
                lblEspacio.Text = string.Format("Se descargan {0} · En el GPS hay {1} libres · Se sustituyen {2} de mapas viejos.",
                    Util.Tam(necesitado), Util.Tam(libre), Util.Tam(sustituido))
                    + (!cabe ? "\nNO CABE: faltan " + faltan + ". " + elSitio
                    : yaActualizado ? "\n✓ Ya lo tiene todo puesto. No hace falta actualizarlo."
                    : mapasAlDia && zonasQueFaltan.Count == 0 ? "\n✓ Tus mapas" + (radaresAlDia ? " y tus radares ya son los" : " ya son los") + " de esta actualización (" + gps.Version8 + ")."
                    : mapasAlDia ? "\n✓ Tus mapas ya son los de esta actualización, pero te faltan: " + string.Join(", ", zonasQueFaltan.ToArray()) + "."
                    : dejasSobr ? "\n✓ Cabe quitando " + Util.Tam(quitableSobrante) + " de carpetas que no usa ningún programa. Se quitan solas al actualizar."
                    : "\n✓ Hay sitio. Los mapas viejos se quitan solos, con copia en tu ordenador.");
                btnActualizar.Enabled = cabe;
                // avisoNoCabe records that the red "no cabe" warning is showing. With unused
                // folders present, the folder warning is kept instead of the red one.
                if (!cabe && !haySobrantes)
                {
                    avisoNoCabe = true;
                    Resultado(Rojo, "NO CABE EN EL GPS", "Faltan " + faltan + " de sitio en el GPS, así que todavía no se puede actualizar.\n" + consejo);
                }
                // Si con estas elecciones ya sí cabe, el aviso de «no cabe» sobra: se avisa de las carpetas.
                else if (cabe && avisoNoCabe && haySobrantes) { avisoNoCabe = false; AvisoSobrantes(); }
                // Sin carpetas que sobran, el aviso dice cómo está el GPS.
                if (cabe && !haySobrantes)
                {
                    avisoNoCabe = false;
                    avisoYaEsta = yaActualizado;
                    if (yaActualizado)
                        Resultado(Verde, "ESTE GPS YA ESTÁ ACTUALIZADO", "No necesitas hacer nada: ya tiene puesto todo lo que se le iba a poner" + (fechaPuesto.Length > 0 ? ", desde el " + fechaPuesto : "") +
                            ".\nSi le falta algún país, márcalo en «Opciones avanzadas». Y si quieres volver a ponérselo todo igual, pulsa ACTUALIZAR MI GPS.");
                    else if (mapasAlDia)
                        Resultado(Verde, "✓  TUS MAPAS YA ESTÁN AL DÍA", "Tu GPS tiene los mapas " + gps.Version8 + ", que son los de esta actualización"
                            + (zonasQueFaltan.Count == 0
                                ? ", y no le falta ningún país." + (radaresAlDia ? "\nLos radares también están al día (" + versionRadares + ").\nNo hace falta que hagas nada."
                                    : "\nSale marcado «No cambiar los mapas»: así solo se le ponen los radares y la configuración nuevos, que es cosa de un minuto.")
                                : ".\nTe faltan estos países: " + string.Join(", ", zonasQueFaltan.ToArray()) + ". Márcalos en «Opciones avanzadas» si los quieres."));
                    else Resultado(GrisClaro, "", "Todo preparado para comenzar. Pulsa ACTUALIZAR MI GPS cuando quieras.\nNo desconectes el GPS mientras se actualiza.");
                }
                // Si el estado aún es el de inicio, se rehace con adónde van los mapas.
                if (lblEstado.Text.StartsWith("Todo preparado") || lblEstado.Text.StartsWith("Este GPS ya está"))
                {
                    lblEstado.Text = (cabe && yaActualizado ? "Este GPS ya está actualizado." : "Todo preparado para comenzar.") + ADondeVan();
                    ayuda.SetToolTip(lblEstado, rutaEntera.Length > 0 ? "Los mapas van a:\n" + rutaEntera : null);
                }
                TituloGps(cabe ? Verde : Ambar, !cabe ? "GPS DETECTADO" : yaActualizado ? "ESTE GPS YA ESTÁ ACTUALIZADO" : "GPS LISTO PARA ACTUALIZAR");
                lblAyudaGps.Text = cabe && yaActualizado
                    ? "Ya tiene puesto todo esto: no hace falta que hagas nada. Cuando quieras, expúlsalo con el icono del USB junto al reloj y pulsa NAVEGACIÓN en el GPS."
                    : "Revisa abajo lo que se va a poner y pulsa ACTUALIZAR MI GPS. Mientras esté conectado al ordenador no podrás entrar en la navegación: es normal.";
                AvisoMapasNuevos(cabe && yaActualizado);
            }
            catch (Exception ex)
            {
                // Any failure while building the plan or reading the free space blocks the update
                // and shows Mensajes.Amigable's text instead of the figures.
                lblEspacio.ForeColor = Rojo;
                lblEspacio.Text = "No puedo calcular el espacio: " + Mensajes.Amigable(ex);
                btnActualizar.Enabled = false;
                TituloGps(Ambar, "GPS DETECTADO");
            }
            // Runs after both the fitting branch and the error branch. The card branch calls it
            // before it returns early.
            AjustarInfo(gps.TienePal);
        }

        /// <summary>Aplica las opciones de la línea de órdenes y empieza sin preguntar (modo automático).</summary>
        void EmpezarAuto()
        {
            // The three map radio buttons come from two flags, and SinMapas wins. For example,
            // Completo and SinMapas both true selects "nada"; both false selects zones.
            rbCompleto.Checked = op.Completo && !op.SinMapas;
            rbNada.Checked = op.SinMapas;
            rbZonas.Checked = !op.Completo && !op.SinMapas;
            if (rbZonas.Checked)
                for (int i = 0; i < lstZonas.Items.Count; i++)
                    lstZonas.SetItemChecked(i, i == 0 || op.Zonas.Contains(((Zona)lstZonas.Items[i]).Id));
            chkTomTom.Enabled = true;            // una respuesta escrita a propósito manda aunque esté apagado
            chkTomTom.Checked = op.TomTom;
            chkSave.Checked = op.Save;
            chkRadares.Checked = op.Radares;
            chkVoces.Checked = op.Voces;
            chkPhoneme.Checked = op.Phoneme;
            chkTarjeta.Checked = op.EnTarjeta;
            // A mount value other than null, "tarjeta" or "interna" stops auto mode before
            // anything on the GPS is changed.
            if (op.Montaje != null && op.Montaje != "tarjeta" && op.Montaje != "interna")
            { Fallo("Modo automatico: /montaje: solo admite tarjeta o interna"); return; }
            // Each program named in the POI options must exist on this GPS, compared without case.
            // Otherwise auto mode fails.
            foreach (string nombre in op.PoiElegido.Keys)
                if (!gps.Programas.Any(delegate(ProgramaGps x) { return string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase); }))
                { Fallo("Modo automatico: este GPS no tiene el programa " + nombre); return; }
            foreach (KeyValuePair<ProgramaGps, ComboBox> k in filasPoi)
            {
                string prod;
                // If POI are off, every combo is set to the empty product. If they are on,
                // programs not named in the options keep their current selection. The value "no"
                // is treated as the empty product.
                if (!op.Poi) prod = ""; else if (!op.PoiElegido.TryGetValue(k.Key.Nombre, out prod)) continue;
                if (prod == "no") prod = "";
                int donde = -1;
                // The last combo item whose product matches is chosen. When none matches, auto
                // mode fails with the program's name.
                for (int i = 0; i < k.Value.Items.Count; i++) if (((ItemPoi)k.Value.Items[i]).Producto == prod) donde = i;
                if (donde < 0) { Fallo("Modo automatico: a " + k.Key.Nombre + " no se le pueden poner POI de " + prod); return; }
                k.Value.SelectedIndex = donde;
            }
            if (op.SoloRadares != null || op.SoloSave != null || op.SoloPoi != null)
            {
                rbSoloRadares.Checked = op.SoloRadares != null; rbSoloSave.Checked = op.SoloSave != null; rbSoloPoi.Checked = op.SoloPoi != null;
                // Only one "solo" option is applied. An empty value means every program of the
                // GPS; otherwise it is a comma-separated list with entries trimmed and empty ones
                // dropped.
                string txt = op.SoloRadares ?? op.SoloSave ?? op.SoloPoi;
                programasSolo = txt.Length == 0 ? gps.Programas.Select(delegate(ProgramaGps p) { return p.Nombre; }).ToList()
                    : txt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string x) { return x.Trim(); }).ToList();
            }
            // Countries named for removal are deleted straight away, with no confirmation and no
            // progress report. Any exception ends auto mode.
            if (op.QuitarZonas.Count > 0)
                try { QuitarPaises.Quitar(gps, op.QuitarZonas, null); }
                catch (Exception ex) { Fallo("Modo automatico: no se han podido quitar los paises: " + ex.Message); return; }
            if (op.QuitarSobrantes && sobrantes.Count > 0)
            {
                string m = CarpetasSobrantes.Quitar(sobrantes, null);
                if (m != null) { Fallo("Modo automatico: " + m); return; }
                // The folder list is read again after the delete, so Recalcular only counts what
                // is still on the GPS.
                sobrantes = Detector.Sobrantes(gps.Raiz);       // lo que queda
            }
            Recalcular();
            // Auto mode starts only if Recalcular enabled the update button. Otherwise the space
            // text becomes the failure message.
            if (!btnActualizar.Enabled) { Fallo("Modo automatico: " + lblEspacio.Text); return; }
            Empezar();
        }

        /// <summary>Antes de pulsar empezar, contarle al usuario cómo se pasa del EvvoMex a la navegación: lo que más duda da.</summary>
        void AvisoNavegacion()
        {
            Form f = new Form
            {
                Text = "Antes de usar el GPS", Font = Font, BackColor = Color.White,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
            };
            Label lbl = new Label
            {
                Text = "Mientras el GPS está conectado al ordenador no se puede entrar en la navegación. Es normal.\n\n"
                    + "1. Expúlsalo con el icono del USB junto al reloj y desconecta el cable.\n"
                    + "2. En el GPS, pulsa NAVEGACIÓN y ya entras.\n\n"
                    + "Si no entra (por ejemplo, te pide «Establecer ruta de navegación»), mira el vídeo de tu modelo:",
                Location = new Point(16, 14), Size = new Size(488, 130), ForeColor = Gris
            };
            // The label's height is measured from its text at 488 pixels wide, so the video links
            // can start right below it.
            lbl.Height = Alto(lbl.Text, f.Font, 488) + 4;
            f.Controls.Add(lbl);
            string modelo = gps != null ? ModeloDe(gps) : "";
            // Videos whose first word of v[0] appears in the model text followed by a space, or at
            // its end, are listed first. OrderBy keeps the other videos in their configured order.
            // For example, with v[0] "Alfa 2" and model "GPS Alfa 2", the key "Alfa" matches.
            List<string[]> videos = Config.VideosNavegacion.OrderBy(delegate(string[] v) { return modelo.IndexOf(v[0].Split(' ')[0] + " ", StringComparison.OrdinalIgnoreCase) >= 0 || modelo.EndsWith(v[0].Split(' ')[0], StringComparison.OrdinalIgnoreCase) ? 0 : 1; }).ToList();
            int y = lbl.Bottom + 8;
            foreach (string[] v in videos)
            {
                string url = v[1];
                LinkLabel ll = new LinkLabel { Text = "Vídeo del " + v[0], Location = new Point(28, y), Size = new Size(460, 22) };
                ll.LinkClicked += delegate
                {
                    // Process.Start hands the URL to the system's default handler. If that fails,
                    // the URL is shown in a message instead.
                    try { Process.Start(url); }
                    catch { MessageBox.Show(f, "No he podido abrir el navegador. El vídeo está en:\n" + url, Text); }
                };
                ayuda.SetToolTip(ll, url);
                f.Controls.Add(ll);
                // Each link moves the next control down 26 pixels. The button and the dialog
                // height are derived from the final y, so the dialog grows with the number of
                // videos.
                y += 26;
            }
            Button ok = Boton("Entendido", 16, y + 12, 488, 40);
            ok.DialogResult = DialogResult.OK;
            f.Controls.Add(ok);
            f.AcceptButton = ok;
            f.ClientSize = new Size(520, y + 66);
            using (f) f.ShowDialog(this);
        }
    }
}
