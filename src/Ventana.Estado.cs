using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace EvvoMex {

    internal partial class Ventana : System.Windows.Forms.Form {
        private static TarjetaVisual Carta(int x, int y, int w, int h, string titulo, string icono = null) {
            return new TarjetaVisual { Location = new Point(x, y), Size = new Size(w, h), Titulo = titulo, IconoTitulo = icono };
        }

        private static Button Boton(string t, int x, int y, int w, int h, Color fondo, float tam, string icono = null) {
            var b = new BotonRedondo {
                Text = t,
                Location = new Point(x, y), Size = new Size(w, h),
                BackColor = fondo, ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", tam),
                Icono = icono
            };
            // A disabled button takes the shared off colour and gets its own colour back when it
            // is enabled again.
            b.EnabledChanged += (s, ev) => { b.BackColor = b.Enabled ? fondo : Estilo.Apagado; b.Invalidate(); };
            return b;
        }
        private static Button Boton(string t, int x, int y, int w, int h) { return Boton(t, x, y, w, h, Azul, 11f); }

        private void AbrirAvanzadas() {
            if (formAvanzadas.Visible) return;   // ya está abierta, no abro una segunda
            formAvanzadas.ShowDialog(this);
            Recalcular();   // lo que haya decidido te puede haber cambiado lo que toca hacer
        }

        private void InfoTecnica() {
            lblTecInfo.Text =
                "Versión 3.5 · temporada " + Config.Temporada +
                " · servidor: " + (Pedido.Taller ? Config.RaizPublica : Config.Servidor) + Environment.NewLine +
                "Descargas: " + Actualizacion.Cache + Environment.NewLine +
                "Registro: " + Registro.Fichero + Environment.NewLine +
                (ultimoTecnico.Length > 0 ? "Último error: " + ultimoTecnico : "Sin errores");
        }

        // El punto se ve mejor como figura que como color a secas. Un punto (.) no sirve por sí solo.
        private static string SimboloDe(Color color) {
            if (color == Verde) return Estilo.Hecho;    // ✓ ¡todo correcto!
            if (color == Rojo) return Estilo.Error;     // ✕ algo va mal
            if (color == Ambar) return Estilo.Aviso;    // ⚠ hay que mirarlo
            return Estilo.Usb;                          // 🔌 esperando a tu GPS
        }

        // Título y explicación de qué pasa con el GPS.
        private void EstadoGps(Color color, string titulo, string ayudaTexto) {
            insEstadoGps.Poner(color, SimboloDe(color));
            // Light grey is too faint for the title text, so it uses plain grey.
            lblEstadoGps.ForeColor = color == GrisClaro ? Gris : color;
            lblEstadoGps.Text = titulo;
            lblAyudaGps.Text = ayudaTexto;
            // The big model name only stays while the state is green.
            if (color != Verde) lblModeloGrande.Text = "";
        }

        private void BorrarDatos() {
            foreach (var d in datos) { d.Text = "—"; d.ForeColor = Gris; }
            lblModeloGrande.Text = "";
        }

        private void PonerDato(int i, string valor, string explicacion = null) {
            datos[i].Text = valor;
            // Unavailable values are recognised only by this exact Spanish prefix, the same one
            // IdMemoria and ModeloDe return.
            datos[i].ForeColor = valor.StartsWith("No se ha podido") ? GrisClaro : Gris;   // que no se confunda con un dato real
            ayuda.SetToolTip(datos[i], explicacion ?? valor);                              // pasando por encima, lo que dice el GPS tal cual
            // For the model slot, the big label shows the text before the first " (", so "EvvoMex
            // X-12 (por sus programas, sin confirmar)" shows "EvvoMex X-12". The unavailable
            // message leaves it empty.
            if (i == 0) lblModeloGrande.Text = valor.StartsWith("No se ha podido") ? "" : valor.IndexOf(" (") > 0 ? valor.Substring(0, valor.IndexOf(" (")) : valor;
        }

        // Hay mapas nuevos para este GPS.
        private void PonerNovedad(Gps g, bool alDia) {
            if (lblNovedad == null) return;
            lblNovedad.Visible = false;
            textoNovedad = null;
            versionNueva = null;
            rbCompleto.Etiqueta = "RECOMENDADO";

            // The notice is always cleared first, so a missing device or an up-to-date one leaves
            // nothing behind.
            if (g == null || alDia) return;

            var cambios = new List<string>();
            string version;
            // Versions are compared after SinMarca and ignoring case. A missing version on either
            // side means no notice.
            if (Catalogo.VersionMapas.TryGetValue("igo8", out version) && !string.IsNullOrEmpty(version) &&
                !string.IsNullOrEmpty(g.Version8) &&
                !string.Equals(Util.SinMarca(g.Version8), Util.SinMarca(version), StringComparison.OrdinalIgnoreCase))
                cambios.Add("Mapas de tu EvvoMex:  " + Util.VersionBonita(version));
            // The second map set is only considered when the device has Igo9.
            if (g.Igo9 != null && Catalogo.VersionMapas.TryGetValue("igo9", out version) &&
                !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(g.Version9) &&
                !string.Equals(Util.SinMarca(g.Version9), Util.SinMarca(version), StringComparison.OrdinalIgnoreCase))
                cambios.Add("Mapas de los X-14 A y B:  " + Util.VersionBonita(version));
            if (cambios.Count == 0) return;

            textoNovedad = "HAY UNA NUEVA ACTUALIZACIÓN\nDE MAPAS\n\n" + string.Join("\n", cambios.ToArray()) + "\n\nPulsa ACTUALIZAR MI GPS";
            lblNovedad.Text = textoNovedad;
            lblNovedad.Visible = true;
            lblNovedad.BringToFront();

            // La etiqueta de la opción recomendada avisa también de que hay mapas nuevos distintos a los que ya llevas.
            if (Catalogo.VersionMapas.TryGetValue("igo8", out version) && !string.IsNullOrEmpty(version) &&
                !string.IsNullOrEmpty(g.Version8) &&
                !string.Equals(Util.SinMarca(g.Version8), Util.SinMarca(version), StringComparison.OrdinalIgnoreCase)) {
                versionNueva = Util.VersionBonita(version);
                rbCompleto.Etiqueta = "NUEVOS · " + versionNueva;
                PonerDato(4, VersionCliente("Mapas", g.Mapas8, g.Version8),
                    "Tu GPS lleva los mapas " + Util.SinMarca(g.Version8) + " y hay disponibles los " + versionNueva + ". Pulsa ACTUALIZAR MI GPS para ponerlos.");
            }
            Registro.Escribir("Cartel de novedad: " + string.Join(" | ", cambios.ToArray()));
            // This is diagnostics only; a failure to read the label's state is logged and does not
            // stop the notice.
            try {
                Registro.Escribir("  cartel: visible=" + lblNovedad.Visible + " sitio=" + lblNovedad.Bounds +
                    " padre=" + (lblNovedad.Parent == null ? "NINGUNO" : lblNovedad.Parent.GetType().Name) +
                    " tarjeta=" + cardResultado.Bounds + " tarjeta visible=" + cardResultado.Visible +
                    " z=" + (lblNovedad.Parent == null ? -1 : lblNovedad.Parent.Controls.GetChildIndex(lblNovedad)) +
                    " color=" + lblNovedad.ForeColor.Name + " fondo=" + lblNovedad.BackColor.Name + " letra=" + lblNovedad.Font.Size);
            } catch (Exception ex) { Registro.Escribir("  cartel: no he podido mirarlo: " + ex.Message); }
        }

        private void Resultado(Color color, string titulo, string texto) {
            // El cartel de NOVEDAD ya está en su sitio: mientras dura una operación (verificando, actualizando…) no estorba, y al acabar vuelve a salir solo.
            if (lblNovedad != null) {
                // Any real title, meaning text left after stripping the marks, hides the new-maps
                // notice. An empty title brings the stored notice back, if there is one.
                bool cerrado = !string.IsNullOrEmpty((titulo ?? "").TrimStart('✓', '✕', ' '));
                if (cerrado) lblNovedad.Visible = false;
                else if (!string.IsNullOrEmpty(textoNovedad)) { lblNovedad.Text = textoNovedad; lblNovedad.Visible = true; lblNovedad.BringToFront(); }
            }
            // Stripping again here also makes a null title count as empty.
            titulo = (titulo ?? "").TrimStart('✓', '✕', ' ');   // el símbolo va en el dibujo, no en el texto
            bool hay = titulo.Length > 0;
            insResultado.Visible = hay;
            // Amber with a title starting "ACTUALIZANDO" shows the sync icon, and light grey shows
            // the info icon. Other colours get the same symbol as the status dot.
            if (hay) insResultado.Poner(color, color == Ambar && titulo.StartsWith("ACTUALIZANDO") ? Estilo.Sincro : (color == GrisClaro ? Estilo.Info : SimboloDe(color)));
            lblResTitulo.ForeColor = color;
            lblResTitulo.Text = titulo;
            lblResTitulo.Visible = hay;

            // El párrafo en blanco de antes solo ocupaba hueco y dejaba el texto flotando: lo junto
            texto = (texto ?? "").Replace("\n\n", "\n");
            // The text starts lower when there is a title above it, and near the top when there is
            // none.
            int arriba = Esc(hay ? 52 : 18);
            int ancho = Esc(485);
            // Room for the text is the card height minus a margin and whatever sits at the bottom.
            // The downloads row and the copy link are mutually exclusive here, with downloads
            // taking priority, and the leftovers row is subtracted on top.
            int alto = cardResultado.Height - Esc(11) - (hayDescargas ? Esc(38) : lnkCopia.Visible ? Esc(22) : 0) - (haySobrantes ? Esc(44) : 0);
            Font f = TamanosResultado[TamanosResultado.Length - 1];
            // The first size whose measured height fits under the title wins. If none fits, the
            // last entry of TamanosResultado is kept, so the list is expected to go from largest
            // to smallest.
            foreach (var tam in TamanosResultado) { if (Alto(texto, tam, ancho) <= alto - arriba) { f = tam; break; } }
            lblResTexto.Font = f;
            lblResTexto.Location = new Point(Esc(20), arriba);
            lblResTexto.Size = new Size(ancho, Math.Max(Esc(20), alto - arriba));
            lblResTexto.Text = texto;
            cardResultado.Relleno = hay ? Estilo.Suave(color, 0.93) : Color.White;
            cardResultado.ColorBorde = hay ? Estilo.Suave(color, 0.7) : Borde;
        }

        private static int Alto(string texto, Font f, int ancho) {
            if (string.IsNullOrEmpty(texto)) return 0;
            // Two extra pixels so the last line is not clipped.
            return TextRenderer.MeasureText(texto, f, new Size(ancho, int.MaxValue),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 2;
        }

        // El botón grande cambia de cara según lo que se esté haciendo.
        private void BotonPrincipal(int estado) {
            var b = btnActualizar as BotonRedondo;
            if (b == null) return;
            switch (estado) {
                case 1:
                    b.Text = "ACTUALIZANDO GPS…";
                    b.Icono = Estilo.Sincro;
                    b.Subtitulo = "No desconectes el GPS ni apagues el ordenador";
                    // While updating, the disabled button keeps a pale blue instead of the generic
                    // off colour.
                    b.ColorApagado = Estilo.Suave(Azul, 0.3);
                    b.Enabled = false;
                    break;
                case 2:
                    b.Text = "ACTUALIZACIÓN COMPLETADA";
                    b.Icono = Estilo.Hecho;
                    b.Subtitulo = null;
                    // Once finished, the disabled button stays full blue.
                    b.ColorApagado = Azul;
                    b.Enabled = false;
                    break;
                default:
                    b.Text = "ACTUALIZAR MI GPS";
                    b.Icono = Estilo.Descarga;
                    b.Subtitulo = null;
                    // The default face leaves Enabled untouched; the caller decides whether it can
                    // be pressed.
                    b.ColorApagado = null;
                    break;
            }
            b.Invalidate();
        }

        private void AvisoMapasNuevos(bool yaEsta) {
            if (lblAyudaGps == null) return;
            // With nothing new, only the colour and font go back; the help text is left as it was.
            if (yaEsta || string.IsNullOrEmpty(versionNueva)) { lblAyudaGps.ForeColor = GrisClaro; lblAyudaGps.Font = FAyudaGps; return; }
            lblAyudaGps.ForeColor = Azul;
            lblAyudaGps.Font = FAvisoNuevos;
            lblAyudaGps.Text = "HAY MAPAS NUEVOS: " + versionNueva + " · Pulsa ACTUALIZAR MI GPS para ponerlos. Mientras esté conectado no podrás navegar: es normal.";
        }

        private void TituloGps(Color color, string titulo) {
            insEstadoGps.Poner(color, SimboloDe(color));
            lblEstadoGps.ForeColor = color;
            lblEstadoGps.Text = titulo;
        }

        // Coloca las casillas de debajo de los mapas: solo las que hay, de dos en dos.
        private void ColocarOpciones(bool tomtom, bool radares, bool save, bool voces, bool phoneme) {
            var casillas = new[] {
                new KeyValuePair<Control, bool>(chkTomTom, tomtom),
                new KeyValuePair<Control, bool>(chkSave, save),
                new KeyValuePair<Control, bool>(chkRadares, radares),
                new KeyValuePair<Control, bool>(chkVoces, voces),
                new KeyValuePair<Control, bool>(chkPhoneme, phoneme) };
            int n = 0;
            foreach (var o in casillas) if (o.Value) {
                var esTomTom = o.Key == chkTomTom;          // la caja de TomTom va entera, ocupa dos casillas
                // TomTom takes a whole row, so if it would start in the right column it moves to
                // the start of the next row and leaves that right slot empty.
                if (esTomTom && n % 2 == 1) n++;                      // y no empieza a mitad de fila
                // Two columns 262 px apart and rows 24 px high, all scaled. Slot n=3 lands in the
                // right column of the second row.
                o.Key.Location = new Point(Esc(20) + (n % 2) * Esc(262), Esc(173) + (n / 2) * Esc(24));
                n += esTomTom ? 2 : 1;
            }
            // infoTop is kept unscaled because AjustarInfo passes it through Esc. It counts whole
            // rows rounded up plus a 6 px gap. With three slots used, n=3 gives 173 + 2·24 + 6 =
            // 227.
            infoTop = 173 + ((n + 1) / 2) * 24 + 6;
        }

        /// <summary>
        /// At a scale of 1.25, 485 becomes 606.
        /// </summary>
        private int Esc(int v) { return escala == 1f ? v : (int)Math.Round(v * escala); }

        // La fila de debajo se reparte lo que queda hasta la caja de abajo, y ocupa lo justo: lo que quede libre ya lo reparte eso.
        private void AjustarInfo(bool pal) {
            int ancho = Esc(505), y = Esc(infoTop);
            foreach (var l in new Label[] { lblPoiResumen, lblLicencia }) {
                l.Location = new Point(Esc(20), y);
                l.Height = Math.Max(Esc(16), Alto(l.Text, l.Font, ancho));
            }
            // Only one of the two labels is visible at a time, so the space line goes below
            // whichever pal selects.
            y += pal ? Alto(lblLicencia.Text, lblLicencia.Font, ancho) : Alto(lblPoiResumen.Text, lblPoiResumen.Font, ancho);
            lblEspacio.Location = new Point(Esc(20), y + Esc(2));
            int hueco = cardAct.Height - lblEspacio.Top;
            foreach (var f in TamanosEspacio) {
                int h = Alto(lblEspacio.Text, f, ancho);
                // The last size is used even if it does not fit, and its height is then limited to
                // the remaining gap, never less than 16 scaled px.
                if (h <= hueco || f == TamanosEspacio[TamanosEspacio.Length - 1]) { lblEspacio.Font = f; lblEspacio.Height = Math.Max(Esc(16), Math.Min(h, Math.Max(Esc(16), hueco))); break; }
            }
        }

        // Agrupa el resumen por producto: cada producto una vez, con sus países detrás.
        private static string Agrupar(string resumen) {
            var productos = new List<KeyValuePair<string, List<string>>>();
            foreach (var trozo in resumen.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)) {
                int p = trozo.IndexOf(" en ", StringComparison.Ordinal);
                // A single piece without " en " makes the whole summary come back untouched
                // instead of half grouped.
                if (p < 0) return resumen;   // por si el formato cambia: no me invento nada
                string producto = trozo.Substring(0, p), pais = trozo.Substring(p + 4);
                // A default KeyValuePair has a null Key, which is how "not found yet" is detected.
                var actual = productos.FirstOrDefault(x => x.Key == producto);
                if (actual.Key == null) { actual = new KeyValuePair<string, List<string>>(producto, new List<string>()); productos.Add(actual); }
                actual.Value.Add(pais);
            }
            // Example: "A en X, A en Y, B en Z" becomes "A en X y Y; B en Z". Products keep the
            // order of their first appearance.
            return string.Join("; ", productos.Select(x => x.Key + " en " + (x.Value.Count == 1 ? x.Value[0] :
                string.Join(", ", x.Value.Take(x.Value.Count - 1)) + " y " + x.Value[x.Value.Count - 1])));
        }

        private void PonerPaso(int n, bool fallo) {
            pasos.Poner(n, fallo);
            pasoActual = n;
            // Only the last step without a failure counts as finished and turns green.
            bool hecho = n == pasos.Count - 1 && !fallo;
            lblFase.ForeColor = fallo ? Rojo : (hecho ? Verde : Azul);
            lblFase.Text = (n >= 0 && n < FasesMayus.Length) ? FasesMayus[n] : "";
            // Byte, speed and time figures belong only to the download step, number 2, so any
            // other step or a failure clears them.
            if (n != 2 || fallo) { lblBytes.Text = ""; lblVelocidad.Text = ""; lblQueda.Text = ""; }
            barra.ColorBarra = fallo ? Rojo : (hecho ? Verde : Azul);
        }

        // Marca hechos los primeros pasos y deja la fase en blanco, sin concretar qué paso va.
        private void PasosHechos(int k) {
            pasos.Hechos(k);
            // With k=0 the current step becomes -1, meaning none.
            pasoActual = k - 1;
            lblFase.Text = "";
            lblBytes.Text = "";
            lblVelocidad.Text = "";
            lblQueda.Text = "";
            barra.ColorBarra = Azul;
        }

        // El texto del programa está en castellano, grabado aparte: "Descargando 418,5 MB" se busca por su inicio.
        // OJO: cada vez que hay una fase nueva hay que acordarse de añadirla aquí, o la barra se queda sin moverse.
        private static int PasoDe(string t) {
            // Matching is by lower-case prefix, so the progress text must start with one of these
            // words.
            string x = t.ToLowerInvariant();
            if (x.StartsWith("descargando")) return 2;
            if (x.StartsWith("guardando la copia") || x.StartsWith("copia de seguridad")) return 3;
            if (x.StartsWith("verificando")) return 5;
            if (x.StartsWith("preparando") || x.StartsWith("cambiando") || x.StartsWith("quitando") ||
                x.StartsWith("poniendo") || x.StartsWith("revisando") || x.StartsWith("copiando") ||
                x.StartsWith("ha fallado la copia") || x.StartsWith("dejando")) return 4;
            // Callers must treat -1 as "leave the bar as it is".
            return -1;   // "buscando…" y demás: la barra no se mueve
        }

        private void Fallo(string t) {
            EstadoGps(Rojo, "ATENCIÓN", t);
            Registro.Escribir(t.Replace("\n", " "));
            // In automatic mode any failure closes the window with exit code 2.
            if (op.Auto) { CodigoSalida = 2; Close(); }   // en modo "por detrás", cierro solo con código de error
        }

        // Identificador de la memoria del GPS. Si no se puede leer, se dice así y ya está: no me invento nada.
        private static string IdMemoria(string ruta) {
            return Pedido.IdMemoria(ruta) ?? "No se ha podido obtener este dato";
        }

        // El modelo sale de lo que pone el GPS.
        // Si no se puede leer, se dice y ya está.
        private static string ModeloDe(Gps g) {
            // The X-13 Evolution is known from its flag and skips the folder search.
            if (g.EsEvolution13) return "EvvoMex X-13 Evolution";
            // Lo lleva la propia carpeta en los modelos actuales: es la versión grabada en fábrica y da igual de dónde cuelgue.
            try {
                // Checked in order: the drive root, the device root, then the folder holding Igo8.
                // In each, the folder's own name is tried first, then its direct subfolders.
                var sitios = new List<string> {
                    Path.GetPathRoot(Path.GetFullPath(g.Igo8)), g.Raiz, Path.GetDirectoryName(g.Igo8) };
                foreach (var sitio in sitios) {
                    if (sitio == null || !Directory.Exists(sitio)) continue;
                    var m = ModeloRx.Match(Path.GetFileName(sitio.TrimEnd('\\')));
                    if (m.Success) return "EvvoMex " + m.Groups[2].Value.ToUpperInvariant();
                    foreach (string sub in Directory.GetDirectories(sitio)) {
                        var s = ModeloRx.Match(Path.GetFileName(sub));
                        if (s.Success) return "EvvoMex " + s.Groups[2].Value.ToUpperInvariant();
                    }
                }
            } catch { }
            // Algo antiguo que no lleve carpeta de modelo: lo que dicen sus programas.
            int num = 0;
            foreach (var p in g.Programas) {
                var m = System.Text.RegularExpressions.Regex.Match(p.Nombre, @"X-?(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The highest number wins. Programs named "X-9" and "x12" give X-12.
                if (m.Success) num = Math.Max(num, int.Parse(m.Groups[1].Value)); }
            return num > 0 ? "EvvoMex X-" + num + " (por sus programas, sin confirmar)" : "No se ha podido obtener este dato";
        }

        private void Arrancar() {
            InfoTecnica();
            vigia.Start();
            Buscar(op.Carpeta, false);          // con /carpeta: solo esa; sin ella, las unidades extraíbles
        }

        // Vigila sola: si se enchufa el GPS lo detecta, y si se quita se avisa.
        private void Vigilar() {
            // Nothing is polled while running automatically, updating or already searching, so a
            // search never overlaps itself.
            if (op.Auto || trabajando || buscando) return;
            try {
                if (gps != null) {
                    // The device is treated as unplugged once its root folder stops existing. All
                    // per-device state is reset, so the next device starts clean.
                    if (!Directory.Exists(gps.Raiz)) {
                        Registro.Escribir("El GPS se ha desconectado (" + gps.Raiz + ")");
                        gps = null;
                        puestoEnGps.Clear(); fechaPuesto = ""; yaActualizado = false; avisoYaEsta = false; unidadesAntes = -1;
                        BorrarDatos(); cardAct.Enabled = false; btnQuitarPaises.Enabled = false; btnActualizar.Enabled = false;
                        PasosHechos(0); lblPct.Text = ""; PonerNovedad(null, false);
                        EstadoGps(Ambar, "GPS DESCONECTADO", "Vuelve a conectarlo con el cable. El programa lo buscará solo.");
                    }
                } else {
                    int n = Detector.Unidades().Count;
                    // A search starts only when the number of drives changes and at least one is
                    // present. The last count is remembered, so the same drives do not trigger
                    // repeated searches.
                    if (n != unidadesAntes) { unidadesAntes = n; if (n > 0) Buscar(null, false); }
                }
            } catch { }
        }

        // Borra una carpeta entera (las descargas o las copias de seguridad). Primero le quito los atributos de
        // "solo lectura" a todo, por si alguna pieza se deja puesta en ese plan: si no, el borrado falla en silencio.
        private static void BorrarCarpeta(string dir) {
            if (!Directory.Exists(dir)) return;
            try { foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            } catch { }
            // This throws if something is in use. The caller counts that as a failure, while the
            // attribute resets above ignore their own errors.
            Directory.Delete(dir, true);
        }

        // Libera espacio en el ordenador: borra las descargas, que son las más gordas y se vuelven a bajar solas si hacen falta.
        // En "copias de seguridad" deja la más reciente, por si acaso; las demás se borran.
        private void Limpiar() {
            if (trabajando) { MessageBox.Show(this, "Espera a que termine la actualización.", Text); return; }
            string descargas = Actualizacion.Cache;
            string copias = Registro.CopiasRaiz;
            string android = Path.Combine(Registro.Carpeta, "cache-android");
            // Sizes are worked out before asking, so the reported total is the estimate, not what
            // was actually freed.
            long tamDescargas = Tarjeta.Tamano(descargas, null) + Tarjeta.Tamano(android, null);
            var todas = Directory.Exists(copias)
                ? Directory.GetDirectories(copias).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            // Backups are sorted by folder name, ignoring case, and the last one is kept. The
            // names are assumed to sort by age. With three folders, two are deleted; with one or
            // none, nothing is.
            var viejas = todas.Count > 1 ? todas.Take(todas.Count - 1).ToList() : new List<string>();
            long tamViejas = viejas.Sum(v => Tarjeta.Tamano(v, null));
            // If there is nothing to free, there is no confirmation and the user is just told it
            // is clean.
            if (tamDescargas + tamViejas == 0) {
                MessageBox.Show(this, "No hay nada que borrar. Ya está limpio.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string pregunta = "Se va a liberar espacio en el ordenador borrando:\n\n" +
                (tamDescargas > 0 ? "   · Las descargas de mapas (" + Util.Tam(tamDescargas) + ")\n" : "") +
                (viejas.Count > 0 ? "   · " + viejas.Count + " copias de seguridad viejas (" + Util.Tam(tamViejas) + ") — se conserva la más reciente\n" : "") +
                "\nLas descargas se vuelven a bajar solas la próxima vez si hace falta.\n\n¿Borrar? (Total: " + Util.Tam(tamDescargas + tamViejas) + ")";
            if (MessageBox.Show(this, pregunta, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            int fallos = 0;
            // Both download folders share one try, so if the first throws, the second is not
            // attempted and only one failure is counted.
            try {
                BorrarCarpeta(descargas);
                BorrarCarpeta(android);
                Registro.Escribir("Borradas las descargas (" + Util.Tam(tamDescargas) + ")");
            } catch (Exception ex) {
                fallos++;
                Registro.Escribir("No pude borrar las descargas: " + ex.Message);
            }
            foreach (string copia in viejas) {
                try { BorrarCarpeta(copia); }
                catch (Exception ex) {
                    fallos++;
                    Registro.Escribir("No pude borrar la copia " + copia + ": " + ex.Message);
                }
            }
            MessageBox.Show(this, fallos == 0 ? "Listo. Liberado " + Util.Tam(tamDescargas + tamViejas) + "."
                                              : "Hecho, pero " + fallos + " cosa(s) no se pudieron borrar (quizás estaban en uso). Puedes intentarlo otra vez.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ActualizarPedido() {
            lnkPedido.Text = "Pedido " + Pedido.Numero + "  (cambiar)";
            lnkPedido.Visible = true;
        }

        // Pide el código o el número de pedido. Devuelve lo escrito, o null si se cierra sin comprobar.
        private string PedirPedido(string aviso, string elGps) {
            var dlg = new Form {
                Text = "Tu código o número de pedido", Font = Font, BackColor = Color.White,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false };
            int y = 16;
            if (aviso != null) {
                var lblAviso = new Label { Text = aviso, Location = new Point(16, y), Size = new Size(488, 64), ForeColor = Rojo };
                dlg.Controls.Add(lblAviso); y += 70;
            }
            var lbl = new Label { Text = "Escribe el código que te hemos mandado (ACT-...) o el número de pedido con el que compraste el navegador:", Location = new Point(16, y), Size = new Size(488, 40), ForeColor = Gris };
            var txt = new TextBox { Location = new Point(16, y + 44), Size = new Size(488, 26), Font = new Font("Segoe UI", 12), Text = Pedido.Numero };
            // Te lo enseño para que sepas que es tuyo y no se te mezcle con el de otro.
            // Así se sabe que el número es de este GPS y no del anterior que se quedó guardado en el ordenador.
            var nota = new Label { Text = elGps != null ? "Tu pedido quedará registrado a este GPS:  " + elGps
                                                        : "Tu pedido quedará registrado al GPS que conectes.", Location = new Point(16, y + 78), Size = new Size(488, 38), ForeColor = Gris };
            var ok = Boton("Comprobar", 16, y + 120, 488, 40);
            ok.DialogResult = DialogResult.OK;
            dlg.Controls.AddRange(new Control[] { lbl, txt, nota, ok });
            dlg.ClientSize = new Size(520, y + 176);
            dlg.AcceptButton = ok;
            // The dialog is disposed after closing. The answer comes back trimmed, or null if the
            // dialog was closed without OK.
            using (dlg) { return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null; }
        }

        // Para cambiar el número de pedido a mano.
        private void CambiarPedido() {
            if (trabajando || buscando) return;
            string elGps = null;
            // The memory id is only added when it can be read.
            if (gps != null) { string mem = Pedido.IdMemoria(gps.Raiz); elGps = ModeloDe(gps) + (mem != null ? "  ·  memoria " + mem : ""); }
            string n = PedirPedido(null, elGps);
            // Empty or cancelled input leaves the current order as it is.
            if (string.IsNullOrEmpty(n)) return;
            Pedido.Proponer(n);
            Registro.Escribir("Se cambia el numero de pedido a " + n);
            Buscar(op.Carpeta, false);
        }
    }
}
