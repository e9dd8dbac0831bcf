/*
 * Once a GPS memory has been found, this part of the updater window inspects it and fills the
 * screen: map versions, free space, zones, the POI choice for each program, optional extras, a
 * licence notice and an offer card. Mostrar is the central sequence. It recovers an interrupted
 * update, offers to restore maps and reads versions, then sets shared fields (gps, puestoEnGps,
 * mapasAlDia, zonasQueFaltan, hayTomTom, hayPoi and others) that ADondeVan, ColocarOpciones and
 * Recalcular rely on afterwards. Describir, VersionCliente and TextoVersion only build text.
 * DejarInforme writes a desktop report of drives, USB devices and the end of the log, and
 * Coletilla adds the sentence that points to it. After an update, OfrecerBorrarDescargas and
 * BorrarDescargas let the user remove the downloaded files from the computer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoMex
{
    // El actualizador por dentro: va detectando cosas, avisa, pregunta y ejecuta.
    internal partial class Ventana
    {
        // Por cada aparato que sale por USB: tiene iGO_Israel o iGO/iGO_Pal y NO tiene iGO_Luna.
        private static bool EsEvolution13PorMtp(List<ProgramaMtp> lista)
        {
            // Grouping by Aparato judges each device only on its own program folders, so an
            // iGO_Luna folder on one device does not hide a matching second device.
            foreach (var g in lista.GroupBy(x => x.Aparato))
            {
                // The flags start false again for every device, so nothing found on one device
                // carries over to the next.
                bool israel = false, generico = false, luna = false;
                foreach (var x in g)
                {
                    // Names are compared ignoring case, so "igo_pal" counts as generic. The
                    // else-if chain means each entry sets at most one flag.
                    if (string.Equals(x.Programa, "iGO_Israel", StringComparison.OrdinalIgnoreCase)) israel = true;
                    else if (string.Equals(x.Programa, "iGO_Luna", StringComparison.OrdinalIgnoreCase)) luna = true;
                    else if (string.Equals(x.Programa, "iGO", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Programa, "iGO_Pal", StringComparison.OrdinalIgnoreCase)) generico = true;
                }
                // Returns on the first device that qualifies. A device with both iGO and iGO_Luna
                // fails the rule and the loop goes on. An empty list gives false.
                if ((israel || generico) && !luna) return true;
            }
            return false;
        }

        // Los datos que AVERIGUAMOS nosotros (no los que marca el cliente en el desplegable) y qué se ha estado mirando: la prueba de que EvvoMex ha visto las memorias de las que habla el cliente.
        private string DejarInforme()
        {
            // In automatic mode no report is written, and the null return makes Coletilla add
            // nothing to the message.
            if (op.Auto) return null;
            try
            {
                var s = new StringBuilder();
                s.AppendLine("EVVOMEX - QUE HA VISTO EL PROGRAMA");
                s.AppendLine("Versión 3.5   ·   " + DateTime.Now.ToString("dd-MM-yyyy HH:mm"));
                s.AppendLine("Manda este archivo por WhatsApp a 600 000 000 y te decimos qué pasa.");
                s.AppendLine();
                s.AppendLine("UNIDADES QUE VE EL ORDENADOR");
                // Each drive has its own try, so one unreadable drive only adds an error line and
                // the other drives are still listed.
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        s.AppendLine("  " + d.Name + "   tipo: " + d.DriveType + (d.IsReady ? "" : "   (no está listo)"));
                        // A drive that is not ready gets only its name and type; the label, format
                        // and size lines need a ready drive.
                        if (!d.IsReady) continue;
                        s.AppendLine("      nombre: " + d.VolumeLabel + "   ·   formato: " + d.DriveFormat + "   ·   " + Util.Tam(d.TotalSize) + ", " + Util.Tam(d.AvailableFreeSpace) + " libres");
                        var carpetas = Directory.GetDirectories(d.RootDirectory.FullName);
                        // Removable drives always have their folders listed. A fixed drive is
                        // listed only if a root folder starts with EVVOMEX or is one of
                        // CarpetasDeGps, so ordinary computer disks stay out of the report.
                        bool muestra = d.DriveType == DriveType.Removable;
                        if (!muestra) foreach (var dir in carpetas)
                            {
                                var n = Path.GetFileName(dir);
                                if (n.StartsWith("EVVOMEX", StringComparison.OrdinalIgnoreCase) || CarpetasDeGps.Contains(n, StringComparer.OrdinalIgnoreCase)) { muestra = true; break; }
                            }
                        if (!muestra) { s.AppendLine("      (es un disco del ordenador: no se miran sus carpetas)"); continue; }
                        int escritas = 0;
                        foreach (var dir in carpetas)
                        {
                            // The post-increment lets exactly 80 folders through. On the 81st it
                            // prints how many remain: with 95 folders, 80 are listed followed by
                            // "... y 15 carpetas más".
                            if (escritas++ == 80) { s.AppendLine("      ... y " + (carpetas.Length - 80) + " carpetas más"); break; }
                            s.AppendLine("      carpeta: " + Path.GetFileName(dir));
                        }
                    }
                    catch (Exception ex) { s.AppendLine("      no se ha podido leer: " + ex.Message); }
                }
                s.AppendLine();
                s.AppendLine("APARATOS POR EL CABLE (los que salen como reproductor multimedia)");
                // androides holds one entry per program folder found on devices connected as media
                // players, so one device can appear on several lines.
                if (androides.Count == 0) s.AppendLine("  ninguno");
                foreach (var a in androides) s.AppendLine("  " + a.Aparato + "   ·   carpeta " + a.Programa + "   ·   " + a.Mapas + " mapas   ·   " + a.Version);
                s.AppendLine();
                s.AppendLine("FINAL DEL REGISTRO");
                try
                {
                    var lineas = File.ReadAllLines(Registro.Fichero);
                    // Copies the last 300 lines of the log. A shorter log is copied whole, because
                    // the start index never drops below 0.
                    for (int i = Math.Max(0, lineas.Length - 300); i < lineas.Length; i++) s.AppendLine(lineas[i]);
                }
                catch (Exception ex) { s.AppendLine("  no se ha podido leer el registro: " + ex.Message); }
                // The file has a fixed name on the desktop, so every run overwrites the previous
                // report. Coletilla quotes the same name, so the two strings must stay in step.
                var fich = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVVOMEX - que ha visto el programa.txt");
                File.WriteAllText(fich, s.ToString(), Encoding.UTF8);
                Registro.Escribir("Informe para el cliente dejado en: " + fich);
                // The returned path is only a not-null signal for Coletilla; the caller gets null
                // whenever writing failed.
                return fich;
            }
            catch (Exception e) { Registro.Escribir("No se ha podido dejar el informe en el Escritorio: " + e.Message); return null; }
        }

        /// <summary>
        /// Returns an empty string when no report was written, so it can always be appended to a
        /// message.
        /// </summary>
        private static string Coletilla(string informe)
        {
            return informe != null ? "\r\nTe hemos dejado en el Escritorio el archivo «EVVOMEX - que ha visto el programa.txt»: mándanoslo por WhatsApp y te decimos qué pasa." : "";
        }

        private string ResumenAndroid()
        {
            // Builds one bullet line per entry in androides, joined with "\n". An empty list gives
            // an empty string.
            return string.Join("\n", androides.Select(a => "   • " + a.Aparato + " · " + a.Programa + " · " + a.Version).ToArray());
        }

        /// <summary>
        /// Builds the line shown for one memory in the choice dialog: the root, then the volume
        /// label and total size in parentheses, then the program names and the map version.
        /// </summary>
        private static string Describir(Gps g)
        {
            string r = g.Raiz;
            try
            { // añade la marca del disco y el tamaño
                // The drive is taken from the Igo8 path, not from Raiz. If that fails, the catch
                // leaves only the root, with no parentheses.
                var d = new DriveInfo(Path.GetPathRoot(g.Igo8));
                string marca = (d.VolumeLabel ?? "").Trim();
                r += "  (" + (marca.Length > 0 ? marca + ", " : "") + Util.Tam(d.TotalSize) + ")";
            }
            catch (Exception) { }
            return r + "   " + string.Join(", ", g.Programas.Select(p => p.Nombre)) + "   mapas: " + (g.Version8 ?? "no se ha podido obtener");
        }

        /// <summary>
        /// Shows a modal list of the memories found and returns the chosen one, or null if the
        /// dialog is closed without Actualizar. List positions match lista because items are added
        /// in the same order. It expects at least one entry, since index 0 is preselected.
        /// </summary>
        private Gps Preguntar(List<Gps> lista)
        {
            var f = new Form
            {
                Text = "¿Cuál quieres actualizar?",
                Font = Font,
                BackColor = Color.White,
                ClientSize = new Size(700, 250),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };
            var t = new Label
            {
                Text = "Hay más de un EvvoMex conectado (la memoria interna y la tarjeta salen por separado)." + Environment.NewLine + "Elige cuál quieres actualizar:",
                Location = new Point(16, 12),
                Size = new Size(670, 44),
                ForeColor = Gris
            };
            var lb = new ListBox { Location = new Point(16, 62), Size = new Size(668, 110), Font = new Font("Segoe UI", 10F) };
            foreach (var g in lista) lb.Items.Add(Describir(g));
            lb.SelectedIndex = 0;
            var ok = Boton("Actualizar este", 16, 186, 668, 44);
            ok.DialogResult = DialogResult.OK;
            f.Controls.AddRange(new Control[] { t, lb, ok });
            f.AcceptButton = ok;
            // The using disposes the form after ShowDialog returns. lb is read inside the block,
            // before disposal.
            using (f)
            {
                return f.ShowDialog(this) == DialogResult.OK && lb.SelectedIndex >= 0 ? lista[lb.SelectedIndex] : null;
            }
        }

        // ------------------------------------------------------------------ mostrar lo encontrado

        // La nota de puesto en ESTE GPS: dice qué zonas le pusimos.
        private static Dictionary<string, string> LeerMarca(Gps g)
        {
            // Reads the note that earlier updates left on this GPS. Mostrar looks for the keys
            // "fecha", "zonas" and "opcion" in it.
            return Actualizacion.LeerNota(g);
        }

        /// <summary>
        /// Accepts only the exact "yyyy-MM-dd HH:mm" form and returns day-month-year without
        /// leading zeros. Null or any other form gives an empty string.
        /// </summary>
        private static string FechaCorta(string f)
        {
            DateTime d;
            return f != null && DateTime.TryParseExact(f.Trim(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                ? d.Day + "-" + d.Month + "-" + d.Year : "";
        }

        // La versión para el cliente, o un texto claro si no hay mapas o no se sabe.
        private static string VersionCliente(string motor, string carpeta, string version)
        {
            // With a known version it shows the motor word plus the version passed through
            // Util.SinMarca. Otherwise TextoVersion explains why there is none.
            return version != null ? motor + " " + Util.SinMarca(version) : TextoVersion(carpeta, version);
        }

        private static string TextoVersion(string carpeta, string version)
        {
            // si no se ha leído la versión: distinguir «no se ha podido leer» de «no tiene mapas»
            if (version != null) return version;
            // A missing folder or one without files counts as "no maps yet". An error while
            // looking falls through to "could not obtain".
            try { if (carpeta == null || !Directory.Exists(carpeta) || Directory.GetFiles(carpeta).Length == 0) return "No tiene mapas todavía"; }
            catch { }
            return "No se ha podido obtener este dato";
        }

        private void Hito(string que)
        {
            // Logs a step only if it took at least one second. Restart makes each call measure the
            // time since the previous Hito.
            if (relojHito.ElapsedMilliseconds >= 1000) Registro.Escribir("  revisando: " + que + " " + (relojHito.ElapsedMilliseconds / 1000) + " s");
            relojHito.Restart();
        }

        /// <summary>
        /// Runs the same reads that Mostrar performs later (POI folders, both map versions, sizes
        /// of removable, Phoneme and save folders, leftovers in the root) and discards every
        /// result.
        /// </summary>
        private static void LeerAntes(Gps g)
        {
            foreach (var p in g.Programas) Producto.DeCarpetaPoi(p.Poi);
            Detector.Version(g.Mapas8, "*.fbl");
            Detector.Version(g.Mapas9, "*.fbl");
            var a = new Actualizacion { Gps = g, Completo = true, Phoneme = true };
            foreach (var c in a.CarpetasQueSeQuitan()) Ficheros.Tamano(c);
            foreach (var c in a.CarpetasPhoneme()) Ficheros.Tamano(c);
            foreach (var p in g.Programas) Ficheros.Tamano(p.Save);
            Detector.Sobrantes(g.Raiz);
        }

        /// <summary>
        /// Fills the whole screen for one GPS. The steps are ordered: repair and map restore come
        /// first, then the versions, then the data rows, zones, options, POI rows, extras, and
        /// finally the layout and Recalcular.
        /// </summary>
        private void Mostrar(Gps g)
        {
            relojHito.Restart();
            // Recovery and the restore offer run before the versions are read, so the versions
            // reflect the folders as they are after those steps.
            Actualizacion.Recuperar(g);
            Hito("restos de una actualizacion cortada");
            OfrecerDevolverMapas(g);
            Hito("mirar si hace falta devolver los mapas");
            g.Version8 = Detector.Version(g.Mapas8, "*.fbl");
            g.Version9 = Detector.Version(g.Mapas9, "*.fbl");
            Hito("version de los mapas");
            // gps is set only here. ADondeVan and later handlers read this field, not the
            // parameter.
            gps = g;
            // Counts the drives visible at this moment and stores the number in unidadesAntes.
            unidadesAntes = Detector.Unidades().Count;
            Text = "EvvoMex - Actualizador de mapas EvvoMex X-7 al X-14 " + Config.Temporada + "  ·  versión 3.5";
            lblTitulo.Text = "Actualizador de mapas " + Config.Temporada + "   ·   EvvoMex X-7 al X-14   ·   versión 3.5";
            EstadoGps(Verde, "GPS DETECTADO", "Revisa abajo lo que se va a poner y pulsa ACTUALIZAR MI GPS. Mientras esté conectado al ordenador no podrás entrar en la navegación: es normal.");
            PonerDato(0, ModeloDe(g), null);
            PonerDato(1, g.EsEvolution13 ? "Android (EvvoMex X-13 Evolution)" : "Windows CE (EvvoMex X-7 al X-14)", null);
            string num = IdMemoria(g.Raiz);
            // When IdMemoria returns its "No se..." text, the tooltip repeats it instead of the
            // explanation about orders.
            PonerDato(2, num, num.StartsWith("No se") ? num : "Número de la memoria del GPS. Tu pedido queda registrado a este número; cambia si se formatea la memoria.");
            PonerDato(3, string.Join(", ", g.Programas.Select(p => p.Nombre + (p.EsPal ? " (Pal)" : ""))), null);
            PonerDato(4, VersionCliente("Mapas", g.Mapas8, g.Version8), null);
            // Row 5 covers the second engine: its version if Igo9 exists, otherwise the programs
            // left untouched, or "No los lleva".
            PonerDato(5, g.Igo9 != null ? VersionCliente("Mapas", g.Mapas9, g.Version9) :
                         g.NoSeTocan.Count > 0 ? "No se tocan (" + string.Join(", ", g.NoSeTocan.Select(p => p.Nombre)) + ")" : "No los lleva", null);
            DatoEspacio(g);
            var marca = LeerMarca(g);
            puestoEnGps = Actualizacion.LeerPuesto(marca);
            fechaPuesto = FechaCorta(marca.ContainsKey("fecha") ? marca["fecha"] : null);
            yaActualizado = false;
            avisoYaEsta = false;
            // The note stores zones as one comma-separated value. Without it the array is empty,
            // so the Contains checks below are all false.
            var zonasDeMarca = marca.ContainsKey("zonas") ? marca["zonas"].Split(',') : new string[0];
            HashSet<string> zonasEnGps;
            // If reading the zones fails, an empty set is used. The list can still be checked from
            // the note and the base zone.
            try { zonasEnGps = new HashSet<string>(QuitarPaises.Zonas(g).Select(x => x.Id), StringComparer.OrdinalIgnoreCase); }
            catch (Exception e) { zonasEnGps = new HashSet<string>(StringComparer.OrdinalIgnoreCase); Registro.Escribir("No he podido ver que paises tiene el GPS: " + e.Message); }
            Registro.Escribir("Paises que tiene el GPS: " + (zonasEnGps.Count == 0 ? "ninguno" :
                string.Join(",", zonasEnGps.OrderBy(x => x, StringComparer.Ordinal))) +
                " | en su nota: " + (zonasDeMarca.Length == 0 ? "nada" : string.Join(",", zonasDeMarca)));
            lstZonas.Items.Clear();
            foreach (var c in Config.Zonas)
            {
                var m = Catalogo.Uno("mapas/" + c[0] + ".zip");
                // A zone is listed only if the catalog has its zip. It starts checked if it is
                // "0-base", appears in the note, or is already on the GPS.
                if (m != null) lstZonas.Items.Add(new Zona { Id = c[0], Texto = c[1] + "   " + Util.Tam(m.Bytes) + (zonasEnGps.Contains(c[0]) ? "   ✓ ya la tienes" : "") },
                    c[0] == "0-base" || zonasDeMarca.Contains(c[0]) || zonasEnGps.Contains(c[0]));
            }
            // la opción "los mapas de tu aparato" lleva el modelo: así se entiende enseguida cuáles son
            var completos = Catalogo.Primero("completo", "igo8");
            // Matches text such as "EvvoMex X-14" or "EvvoMex X14". Without a match the option
            // just says "EvvoMex".
            var mRe = Regex.Match(ModeloDe(g) ?? "", @"EvvoMex X-?\d+");
            rbCompleto.Text = "Mapas de Europa de tu " + (mRe.Success ? mRe.Value : "EvvoMex");
            rbCompleto.Detalle = completos != null ? Util.Tam(completos.Bytes) : null;
            if (marca.ContainsKey("opcion") && marca["opcion"] == "zonas") rbZonas.Checked = true;
            // TomTom: este EvvoMex lleva igo9 y el servidor tiene los mapas tomtom-x14
            var tomtom = Catalogo.Primero("tomtom-x14", "igo9");
            // TomTom is offered only when three things hold: the GPS has Igo9, the catalog has
            // tomtom-x14, and some program's map path contains "igo9".
            hayTomTom = g.Igo9 != null && tomtom != null && g.Programas.Any(p => p.Mapas != null && p.Mapas.IndexOf("igo9", StringComparison.OrdinalIgnoreCase) >= 0);
            chkTomTom.Visible = hayTomTom;

            // si ya tiene los mapas del servidor se dice y los botones se adaptan
            try
            {
                var act = new Actualizacion { Gps = g, Completo = true, TomTom = hayTomTom };
                mapasAlDia = act.MapasAlDia();
                // Missing zones are computed only when the versions already match. Otherwise the
                // list is empty, because the full download replaces everything.
                zonasQueFaltan = mapasAlDia ? act.ZonasQueLeFaltan() : new List<string>();
                radaresAlDia = act.RadaresAlDia();
                versionRadares = act.VersionRadaresDelGps();
                if (mapasAlDia)
                    Registro.Escribir("Los mapas del GPS ya son los del servidor (" + g.Version8 + ")" + (zonasQueFaltan.Count == 0 ? " y no le falta ningun pais" : "; le faltan: " + string.Join(", ", zonasQueFaltan.ToArray())));
                Registro.Escribir("Radares del GPS: " + (versionRadares ?? "no se cuales tiene") + (radaresAlDia ? " (ya son los del servidor)" : ""));
                // si ya está al día (versión y países) y no hay nada puesto en su nota, se preselecciona "ya no quiero nada más"
                if (mapasAlDia && zonasQueFaltan.Count == 0 && puestoEnGps.Count == 0) rbNada.Checked = true;
                PonerNovedad(g, mapasAlDia);
            }
            catch (Exception e) { mapasAlDia = false; zonasQueFaltan = new List<string>(); Registro.Escribir("No he podido comparar los mapas: " + e.Message); }

            // TomTom starts checked only when it is offered and "nothing" is not selected.
            chkTomTom.Checked = hayTomTom && !rbNada.Checked;
            if (tomtom != null) chkTomTom.Detalle = Util.Tam(tomtom.Bytes);

            haySave = Catalogo.Primero("saves", "saves") != null;
            chkSave.Visible = haySave;
            hayRadares = Catalogo.Primero("radares", "radares") != null;
            chkRadares.Visible = hayRadares;
            rbSoloRadares.Visible = hayRadares;
            rbSoloSave.Visible = haySave;
            var voces = Catalogo.Primero("voces", "voces");
            hayVoces = voces != null;
            chkVoces.Visible = hayVoces;
            if (voces != null) chkVoces.Detalle = "opcional · " + Util.Tam(voces.Bytes);
            Hito("datos, espacio y zonas");

            // --- el tipo de POI que pide cada programa
            var prod = Producto.DelGps(g);
            Registro.Escribir("Producto del GPS para los POI: " + prod);
            Hito("tipo de POI del GPS");
            // Mostrar can run again for another GPS, so the previous POI rows are removed and
            // disposed first. Otherwise the new rows would stack on top of the old ones.
            foreach (var c in controlesPoi) { formAvanzadas.Controls.Remove(c); c.Dispose(); }
            controlesPoi.Clear(); filasPoi.Clear();
            // Rows start at y=52 and take 32 pixels each. Three programs end at pY=148.
            int pY = 52;
            foreach (var p in g.Programas)
            {
                var actual = Producto.DeCarpetaPoi(p.Poi);
                var opciones = Catalogo.Ofrecidos(p, actual);
                var sug = Producto.Sugerido(p, prod);
                Registro.Escribir("POI de " + p.Nombre + ": lleva " + actual + ", se puede elegir " + (opciones.Count > 0 ? string.Join("/", opciones) : "nada") + ", sale marcado " + (sug == "" ? "no tocar" : sug));
                var l = new Label { Text = p.Nombre + (p.EsPal ? " (Pal)" : ""), Location = new Point(420, pY + 3), Size = new Size(140, 22), AutoEllipsis = true };
                var c = new ComboBox { Location = new Point(566, pY), Size = new Size(236, 26), DropDownStyle = ComboBoxStyle.DropDownList, Enabled = opciones.Count > 0 };
                c.Items.Add(new ItemPoi { Producto = "", Texto = opciones.Count > 0 ? "No tocar" : "No lleva POI" });
                // Capitalises the first letter of the product name and marks the product already
                // installed as "(actual)".
                foreach (var x in opciones) c.Items.Add(new ItemPoi { Producto = x, Texto = char.ToUpper(Producto.Nombre(x)[0]) + Producto.Nombre(x).Substring(1) + (x == actual ? " (actual)" : "") });
                // Item 0 is the "No tocar" entry, hence the +1. If the suggestion is "" or not
                // among the options, IndexOf gives -1 and item 0 is selected. The second option
                // gives index 2.
                c.SelectedIndex = opciones.IndexOf(sug) + 1;
                c.SelectedIndexChanged += (s, e) => Recalcular();
                ayuda.SetToolTip(c, "Los POI del vehículo con el que usas " + p.Nombre + ". Ahora lleva: " +
                    (actual == "vacio" ? "ninguno" : actual == "desconocido" ? "unos que no reconozco" : Producto.Nombre(actual)) + ".");
                formAvanzadas.Controls.Add(l); formAvanzadas.Controls.Add(c);
                controlesPoi.Add(l); controlesPoi.Add(c);
                filasPoi.Add(new KeyValuePair<ProgramaGps, ComboBox>(p, c));
                pY += 32;
            }
            // las opciones de "SOLO TALLER" van debajo de los POI, y el diálogo crece si hacen falta todos
            int limite = pY + 8;
            // Controls whose text starts with "SOLO TALLER" are found by text and stacked 8 pixels
            // apart, never above y=250. With three programs, limite is 156, so the first one goes
            // to 250.
            foreach (Control c in formAvanzadas.Controls) if (c.Text.StartsWith("SOLO TALLER")) { c.Top = Math.Max(250, limite); limite = c.Bottom + 8; }
            // "Aceptar" also goes no higher than 322, and the dialog height follows it with 48
            // pixels to spare. Renaming either text breaks this placement.
            int aceptarY = Math.Max(322, limite + 8);
            foreach (Control c in formAvanzadas.Controls) if (c.Text == "Aceptar") c.Top = aceptarY;
            formAvanzadas.ClientSize = new Size(820, aceptarY + 48);
            Hito("POI de cada programa");
            // The POI controls show only if at least one combo offers more than its first
            // placeholder item.
            hayPoi = filasPoi.Any(f => f.Value.Items.Count > 1);
            rbSoloPoi.Visible = hayPoi; lblPoi.Visible = hayPoi;
            foreach (var c in controlesPoi) c.Visible = hayPoi;

            // --- Phoneme (voz de síntesis): opción de liberar espacio
            var ph = new Actualizacion { Gps = g }; // solo las carpetas y el tamaño: sin revisar los mapas del GPS otra vez
            var dirsPh = ph.CarpetasPhoneme();
            // The sizes of all Phoneme folders are added up; the total is what the checkbox says
            // it would free.
            long tamPh = dirsPh.Sum(d => Ficheros.Tamano(d));
            Hito("phoneme");
            hayPhoneme = dirsPh.Count > 0;
            chkPhoneme.Visible = hayPhoneme;
            if (hayPhoneme)
            {
                chkPhoneme.Detalle = "libera " + Util.Tam(tamPh);
                Registro.Escribir("Phoneme: " + dirsPh.Count + " carpetas, " + Util.Tam(tamPh));
            }

            // --- X-13 P: aviso de la licencia
            lblLicencia.Visible = g.TienePal;
            if (g.TienePal)
            {
                bool falta = false;
                // If the check throws, falta stays false and the amber notice is shown instead of
                // the red warning.
                try { falta = new Actualizacion { Gps = g, Completo = true }.PalSinLicencia(); }
                catch { } // si no se puede saber, sale el aviso normal
                string igoActual;
                // If the catalog has no igo8 version, igoActual stays null and goes to
                // Util.VersionBonita as null.
                Catalogo.VersionMapas.TryGetValue("igo8", out igoActual);
                if (falta)
                {
                    lblLicencia.ForeColor = Rojo;
                    lblLicencia.Text = "OJO: no hay licencia del X-13 P para los mapas " + Util.VersionBonita(igoActual) + ". Si actualizas, ese programa dejará de abrir los mapas.";
                }
                else
                {
                    lblLicencia.ForeColor = Ambar;
                    lblLicencia.Text = "Tu X-13 P necesita licencia para los mapas nuevos: se pone sola.";
                }
            }

            // las casillas que sobran se esconden y lo demás se junta, según lo que tenga el GPS
            ColocarOpciones(hayTomTom, hayRadares, haySave, hayVoces, hayPhoneme);

            cardAct.Enabled = true;
            btnQuitarPaises.Enabled = true; // quitar países
            // la foto del aparato y la oferta de ESTE modelo (del X-13 en adelante = ACTRJ45, "-30 %"; los anteriores = ACTX14, "-20 %")
            try
            {
                var foto = FotoAparato.De(ModeloDe(g));
                if (pbFoto.Image != null) pbFoto.Image.Dispose();
                pbFoto.Image = foto;
                pbFoto.Visible = foto != null;
                var m = Regex.Match(ModeloDe(g) ?? "", @"X\s*-?\s*(\d+)", RegexOptions.IgnoreCase);
                // Reads the model number, allowing spaces and an optional dash. "X 13" gives 13,
                // which picks -30 % and ACTRJ45; any number below 13, or no match, picks -20 % and
                // ACTX14.
                bool xiii = m.Success && int.Parse(m.Groups[1].Value) >= 13;
                lblOfertaPct.Text = xiii ? "-30 %" : "-20 %";
                lblOfertaTexto.Text = "Mapas, radares y POI\ngratis de por vida.\nCódigo: " + (xiii ? "ACTRJ45" : "ACTX14");
                Registro.Escribir("Oferta para este GPS: " + lblOfertaPct.Text + ", codigo " + (xiii ? "ACTRJ45" : "ACTX14"));
                cardOferta.Visible = true;
            }
            catch (Exception e) { pbFoto.Visible = false; Registro.Escribir("No he podido poner la foto del aparato: " + e.Message); }
            // From here the status line and the download controls are reset for the new GPS. The
            // download button stays hidden until an update finishes.
            PasosHechos(2);
            lblPct.Text = "";
            lblEstado.Text = "Todo preparado para comenzar." + ADondeVan();
            // ADondeVan runs first in the line above and fills rutaEntera, so the tooltip only
            // appears when there is a destination.
            ayuda.SetToolTip(lblEstado, rutaEntera.Length > 0 ? "Los mapas van a:\n" + rutaEntera : null);
            hayDescargas = false;
            btnBorrarDescargas.Visible = false;
            lnkCopia.Width = Esc(485);

            // --- lo que sobra en la raíz del GPS
            sobrantes = Detector.Sobrantes(g.Raiz);
            Hito("carpetas que sobran");
            AvisoSobrantes();
            BotonPrincipal(0);
            Recalcular();
            Hito("calculo del espacio");
        }

        /// <summary>
        /// Row 6 shows the free and total space of the drive that holds Igo8, not of the root. On
        /// any error it shows the "could not obtain" text.
        /// </summary>
        private void DatoEspacio(Gps g)
        {
            try
            {
                var unidad = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(g.Igo8)));
                PonerDato(6, Util.Tam(unidad.AvailableFreeSpace) + " libres de " + Util.Tam(unidad.TotalSize) + "  (" + Path.GetPathRoot(Path.GetFullPath(g.Igo8)).TrimEnd('\\') + ")",
                    "El GPS está en " + g.Raiz);
                // la ficha de arriba: la memoria real del aparato
                if (lblModeloGrande.Text.Length > 0 && lblModeloGrande.Text.IndexOf("memoria de") < 0)
                    lblModeloGrande.Text += "   ·   memoria de " + Util.Tam(unidad.TotalSize) + ", con " + Util.Tam(unidad.AvailableFreeSpace) + " libres";
            }
            catch { PonerDato(6, "No se ha podido obtener este dato", null); }
        }

        // Adónde van los mapas: lo corto (la carpeta dentro del GPS) para la línea de estado; la
        // ruta entera queda en rutaEntera para la ayuda. Sin cambiar los mapas no van a ningún sitio.
        private string ADondeVan()
        {
            // rutaEntera is cleared first, so every early return also clears the tooltip path.
            rutaEntera = "";
            if (gps == null || gps.Mapas8 == null || rbNada.Checked) return "";
            // The second path is added only when TomTom is offered and checked and Mapas9 exists.
            rutaEntera = gps.Mapas8 + (hayTomTom && chkTomTom.Checked && gps.Mapas9 != null ? "\n" + gps.Mapas9 : "");
            // Removes the root and any leading slashes. With root "E:\" and maps in "E:\iGO\map"
            // it shows "iGO\map". A path outside the root is shown whole.
            string corta = gps.Mapas8.StartsWith(gps.Raiz, StringComparison.OrdinalIgnoreCase)
                ? gps.Mapas8.Substring(gps.Raiz.Length).TrimStart('\\', '/') : gps.Mapas8;
            return " → " + corta;
        }

        private void OfrecerBorrarDescargas()
        {
            // Keeps only the download files that still exist. Their total size decides whether the
            // button is shown.
            descargasHechas = act.Descargas.Where(File.Exists).ToList();
            long tam = descargasHechas.Sum(f => new FileInfo(f).Length);
            hayDescargas = tam > 0;
            btnBorrarDescargas.Visible = hayDescargas;
            // The copy link narrows from 485 to 236 scaled pixels to make room for the button.
            lnkCopia.Width = Esc(hayDescargas ? 236 : 485);
            if (!hayDescargas) return;
            btnBorrarDescargas.Text = "Borrar descargas (" + Util.Tam(tam) + ")";
            Registro.Escribir("Descargas guardadas en el ordenador: " + Util.Tam(tam) + " (el cliente decide si las borra)");
        }

        private void BorrarDescargas()
        {
            // Does nothing while an operation is running or when there is nothing recorded to
            // delete.
            if (trabajando || descargasHechas.Count == 0) return;
            // The size is measured again at confirmation time, counting only the files that still
            // exist.
            long tam = descargasHechas.Where(File.Exists).Sum(f => new FileInfo(f).Length);
            if (MessageBox.Show(this, "¿Borrar del ordenador los mapas que se han descargado?\n\nLiberas " + Util.Tam(tam) + ". Tu GPS ya está actualizado; si otro día hacen falta, se vuelven a descargar.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int fallos = 0;
            foreach (var f in descargasHechas)
            {
                // Each download may have partial and info companion files. Every delete has its
                // own try, so one failure is counted and the rest go on.
                foreach (var sufijo in new[] { "", ".part", ".part.info", ".info" })
                    try { if (File.Exists(f + sufijo)) File.Delete(f + sufijo); }
                    catch { fallos++; }
            }
            Registro.Escribir("El cliente borra las descargas: " + Util.Tam(tam) + (fallos > 0 ? " (" + fallos + " no se han podido borrar)" : ""));
            // The list and the button are cleared even if some deletes failed; the message below
            // then points to the other way of freeing space.
            descargasHechas.Clear();
            hayDescargas = false;
            btnBorrarDescargas.Visible = false;
            lnkCopia.Width = Esc(485);
            MessageBox.Show(this, fallos == 0 ? "Hecho: " + Util.Tam(tam) + " más de sitio en el ordenador." : "Alguna descarga no se ha podido borrar. Prueba con «Liberar espacio en el ordenador».", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
