/*
 * Builds the whole updater window in code: a gradient header, then GPS status, available updates,
 * process and result cards and the bottom buttons, all placed on one fixed-size panel (lienzo)
 * that is recentred whenever the window is resized. It also creates two secondary forms once, an
 * advanced-options dialog and a technical log window, which are only shown or hidden afterwards.
 * Option changes all end in Recalcular, the main button goes to Empezar and the search controls go
 * to Buscar, while the trabajando flag, the gps field and op.Auto decide which prompts and dialogs
 * may appear. Callbacks from Red and Registro may arrive on other threads, so they check that the
 * window handle exists and then use BeginInvoke. On Shown, automatic mode checks the minimum
 * version before it touches the device, and interactive mode starts at once and checks for a new
 * version in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace EvvoMex
{
    internal partial class Ventana : Form
    {
        /// <summary>
        /// Every control, handler and child form is created here. Nothing depends on a separate
        /// designer file, so layout coordinates below are relative to the design panel or to the
        /// card that holds each control.
        /// </summary>
        public Ventana(Opciones o)
        {
            op = o;
            Text = "EvvoMex - Actualizador de mapas";
            Font = FNormal;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            BackColor = Fondo;
            AutoScroll = true;
            ClientSize = SitioQueHay();
            MinimumSize = new Size(640, 480);
            // Double buffering cuts flicker when the window is resized, because the whole design
            // panel is redrawn on every resize.
            DoubleBuffered = true;

            ayuda = new ToolTip();
            // Tooltips stay up for 15000 ms, 15 seconds, because some of the texts set at the end
            // of the constructor run to several sentences.
            ayuda.AutoPopDelay = 15000;

            Panel cabecera = new Panel();
            cabecera.Location = new Point(0, 0);
            cabecera.Size = new Size(1120, 60);
            cabecera.BackColor = AzulOscuro;
            // Paints a horizontal gradient across the full header, from AzulOscuro on the left to
            // Estilo.AzulCabecera on the right. The brush is built on each paint and released by
            // the using block.
            cabecera.Paint += delegate(object s, PaintEventArgs e)
            {
                using (LinearGradientBrush br = new LinearGradientBrush(
                    cabecera.ClientRectangle, AzulOscuro, Estilo.AzulCabecera, LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(br, cabecera.ClientRectangle);
                }
            };

            LogoZenreTra logo = new LogoZenreTra();
            logo.Location = new Point(14, 8);
            logo.Size = new Size(172, 44);

            Label nombre = new Label();
            nombre.Text = "EvvoMex";
            nombre.Font = new Font("Segoe UI Semibold", 18f);
            nombre.ForeColor = Color.White;
            nombre.BackColor = Color.Transparent;               // sentado sobre el degradado
            nombre.Location = new Point(202, 11);
            nombre.AutoSize = true;

            lblTitulo = new Label();
            lblTitulo.Text = "Actualizador de mapas  ·  EvvoMex X-7 al X-14  ·  versión 3.5";
            lblTitulo.Font = new Font("Segoe UI", 12f);
            lblTitulo.ForeColor = Color.FromArgb(190, 210, 235);
            lblTitulo.BackColor = Color.Transparent;
            lblTitulo.Location = new Point(320, 19);
            lblTitulo.AutoSize = true;

            // The order link starts empty and hidden. Its click goes to CambiarPedido, so its text
            // and visibility have to be set elsewhere before it is useful.
            lnkPedido = new LinkLabel();
            lnkPedido.Text = "";
            lnkPedido.Location = new Point(700, 22);
            lnkPedido.AutoSize = true;
            lnkPedido.LinkColor = Color.FromArgb(190, 210, 235);
            lnkPedido.ActiveLinkColor = Color.White;
            lnkPedido.BackColor = Color.Transparent;
            lnkPedido.Visible = false;

            lnkTecnico = new LinkLabel();
            lnkTecnico.Text = "Modo técnico";
            lnkTecnico.Location = new Point(1010, 22);
            lnkTecnico.AutoSize = true;
            lnkTecnico.LinkColor = Color.FromArgb(190, 210, 235);
            lnkTecnico.ActiveLinkColor = Color.White;
            lnkTecnico.BackColor = Color.Transparent;

            lnkManual = new LinkLabel();
            lnkManual.Text = "Manual";
            lnkManual.Location = new Point(938, 22);
            lnkManual.AutoSize = true;
            lnkManual.LinkColor = Color.FromArgb(190, 210, 235);
            lnkManual.ActiveLinkColor = Color.White;
            lnkManual.BackColor = Color.Transparent;

            // El aviso de que hay versión nueva está EN la cabecera, donde no molesta: ver AbrirNovedad().
            double mezcla = 0.5473214285714286;
            Panel pNov = new Panel();
            pNov.Location = new Point(528, 14);
            pNov.Size = new Size(170, 32);
            pNov.BackColor = Color.FromArgb((int)(AzulOscuro.R + (Estilo.AzulCabecera.R - AzulOscuro.R) * mezcla),
                                            (int)(AzulOscuro.G + (Estilo.AzulCabecera.G - AzulOscuro.G) * mezcla),
                                            (int)(AzulOscuro.B + (Estilo.AzulCabecera.B - AzulOscuro.B) * mezcla));
            // The new-version panel starts hidden. Only the button inside it is wired, and
            // clicking it calls AbrirNovedad.
            pNov.Visible = false;
            btnNovedad = Boton("Versión nueva", 0, 0, 170, 32, Verde, 9.5f, Estilo.Descarga);
            btnNovedad.Click += delegate { AbrirNovedad(); };
            pNov.Controls.Add(btnNovedad);

            // In a control collection the earlier entries sit in front. pNov is listed before
            // lblTitulo, so if the long title text runs under the panel, the panel is drawn over
            // it.
            cabecera.Controls.AddRange(new Control[] { logo, nombre, pNov, lblTitulo, lnkPedido, lnkTecnico, lnkManual });

            // ----------------- lo primero: el estado del GPS ---------------
            TarjetaVisual cardGps = Carta(20, 72, 540, 318, "ESTADO DEL GPS", Estilo.Mapa);

            // The ring starts grey with the USB icon, matching the "connect your GPS" text set
            // just below, until a device is found.
            insEstadoGps = new Insignia();                        // anillo fino con el estado del GPS
            insEstadoGps.Location = new Point(18, 36);
            insEstadoGps.Size = new Size(46, 46);
            insEstadoGps.Poner(GrisClaro, Estilo.Usb);

            lblEstadoGps = new Label();
            lblEstadoGps.Text = "CONECTA TU GPS";
            lblEstadoGps.Font = FGrande;
            lblEstadoGps.ForeColor = Gris;
            lblEstadoGps.Location = new Point(74, 37);
            lblEstadoGps.Size = new Size(450, 26);

            lblModeloGrande = new Label();
            lblModeloGrande.Text = "";
            lblModeloGrande.Font = FModelo;
            lblModeloGrande.ForeColor = Gris;
            lblModeloGrande.Location = new Point(75, 62);
            lblModeloGrande.Size = new Size(450, 22);
            lblModeloGrande.AutoEllipsis = true;

            lblAyudaGps = new Label();
            lblAyudaGps.Text = "Conecta el GPS al ordenador con el cable USB y enciéndelo. El programa lo busca solo.";
            lblAyudaGps.Font = FAyuda;
            lblAyudaGps.ForeColor = GrisClaro;
            lblAyudaGps.Location = new Point(20, 88);
            lblAyudaGps.Size = new Size(505, 50);
            // Keeps a reference to the help label's starting font, captured after FAyuda has been
            // applied to the label.
            FAyudaGps = lblAyudaGps.Font;

            Label linea = new Label();
            linea.Location = new Point(20, 141);
            linea.Size = new Size(500, 1);
            linea.BackColor = Borde;
            linea.Tag = "fijo";

            cardGps.Controls.AddRange(new Control[] { insEstadoGps, lblEstadoGps, lblModeloGrande, lblAyudaGps, linea });

            // El valor va en su propia línea bajo el nombre y se recorta con puntos si no cabe.
            for (int i = 0; i < datos.Length; i++)
            {
                // The data labels form two columns of four rows. Indices 0–3 go at x=20 and
                // indices 4 and up at x=278, and each row steps 31 px from y=146. For example, i=5
                // gives x=278 and y=146+1×31=177, with the value label 14 px lower at y=191.
                int x = 20 + (i < 4 ? 0 : 258), y = 146 + (i % 4) * 31;
                cardGps.Controls.Add(new Label
                {
                    Text = NombresDatos[i],
                    ForeColor = GrisClaro,
                    Font = FDatoNombre,
                    Location = new Point(x, y),
                    Size = new Size(248, 14)
                });
                // Each value starts as a dash placeholder. The label is kept in datos[i] so its
                // text can be replaced later without searching the card's controls.
                datos[i] = new Label
                {
                    Text = "—",
                    ForeColor = Gris,
                    Font = FDatoValor,
                    Location = new Point(x, y + 14),
                    Size = new Size(248, 17),
                    AutoEllipsis = true
                };
                cardGps.Controls.Add(datos[i]);
            }

            // The search button and the folder link share the bottom row of the GPS card. The link
            // is for picking the device's drive or folder by hand.
            btnBuscar = Boton("Buscar el GPS", 20, 274, 160, 28, Azul, 10f, Estilo.Sincro);
            lnkCarpeta = new LinkLabel();
            lnkCarpeta.Text = "¿No lo encuentra? Elegir la carpeta";
            lnkCarpeta.Location = new Point(194, 280);
            lnkCarpeta.AutoSize = true;
            cardGps.Controls.AddRange(new Control[] { btnBuscar, lnkCarpeta });

            // ----------------- qué se va a hacer ---------------------------
            cardAct = Carta(20, 400, 540, 300, "ACTUALIZACIONES DISPONIBLES", Estilo.Descarga);
            // The whole updates card starts disabled, so none of its options can be changed from
            // the moment the window opens. This constructor never enables it.
            cardAct.Enabled = false;

            rbCompleto = new OpcionUnica();
            rbCompleto.Text = "Mapas de Europa de tu EvvoMex";
            rbCompleto.Etiqueta = "RECOMENDADO";
            rbCompleto.Location = new Point(20, 32);
            rbCompleto.Size = new Size(505, 23);
            // Full maps is the default choice. All six OpcionUnica controls live in the same card,
            // so they act as one group of mutually exclusive choices.
            rbCompleto.Checked = true;

            rbZonas = new OpcionUnica();
            rbZonas.Text = "Solo algunas zonas";
            rbZonas.Detalle = "se eligen en Opciones avanzadas";
            rbZonas.Location = new Point(20, 54);
            rbZonas.Size = new Size(505, 23);

            rbNada = new OpcionUnica();
            rbNada.Text = "No cambiar los mapas";
            rbNada.Location = new Point(20, 76);
            rbNada.Size = new Size(505, 23);

            rbSoloRadares = new OpcionUnica();
            rbSoloRadares.Text = "Solo los radares nuevos";
            rbSoloRadares.Detalle = "eliges en qué programas";
            rbSoloRadares.Location = new Point(20, 98);
            rbSoloRadares.Size = new Size(505, 23);

            rbSoloSave = new OpcionUnica();
            rbSoloSave.Text = "Solo la configuración nueva";
            rbSoloSave.Detalle = "con tus favoritos, eliges en qué programas";
            rbSoloSave.Location = new Point(20, 120);
            rbSoloSave.Size = new Size(505, 23);

            rbSoloPoi = new OpcionUnica();
            rbSoloPoi.Text = "Solo los POI nuevos";
            rbSoloPoi.Detalle = "eliges en qué programas";
            rbSoloPoi.Location = new Point(20, 142);
            rbSoloPoi.Size = new Size(505, 23);

            Label sep = new Label();
            sep.Location = new Point(20, 167);
            sep.Size = new Size(500, 1);
            sep.BackColor = Borde;
            sep.Tag = "fijo";

            chkTomTom = new Opcion();
            chkTomTom.Text = "Mapas de Europa de los X-14 A y B";
            chkTomTom.Font = FOpcion;
            chkTomTom.Size = new Size(505, 23);
            // The checkbox is hidden at start. The rbNada handler sets its state from hayTomTom
            // whenever "don't change maps" is cleared.
            chkTomTom.Visible = false;    // solo salen si en el GPS hay de verdad un TomTom

            chkRadares = new Opcion();
            chkRadares.Text = "Radares nuevos";
            chkRadares.Detalle = "en cada programa";
            chkRadares.Font = FOpcion;
            chkRadares.Size = new Size(250, 23);
            chkRadares.Checked = true;

            chkSave = new Opcion();
            chkSave.Text = "Configuración nueva";
            chkSave.Detalle = "con tus favoritos";
            chkSave.Font = FOpcion;
            chkSave.Size = new Size(250, 23);
            chkSave.Checked = true;

            chkVoces = new Opcion();
            chkVoces.Text = "Voces nuevas";
            chkVoces.Detalle = "opcional";
            chkVoces.Font = FOpcion;
            chkVoces.Size = new Size(250, 23);

            chkPhoneme = new Opcion();
            chkPhoneme.Text = "Quitar phoneme viejos";
            chkPhoneme.Font = FOpcion;
            chkPhoneme.Size = new Size(250, 23);
            chkPhoneme.Checked = true;
            // Starts checked but hidden, so the phoneme removal is on by default whenever the
            // checkbox is shown.
            chkPhoneme.Visible = false;

            lblPoiResumen = new Label();
            // lblPoiResumen and lblLicencia sit at the same spot (20,170). The licence notice
            // starts hidden, so at start the POI summary is the one that shows.
            lblPoiResumen.Location = new Point(20, 170);
            lblPoiResumen.Size = new Size(505, 16);
            lblPoiResumen.Font = FInfo;
            lblPoiResumen.ForeColor = GrisClaro;

            lblLicencia = new Label();
            lblLicencia.Text = "Tu X-13 P necesita licencia para los mapas nuevos: se pone sola.";
            lblLicencia.Location = new Point(20, 170);
            lblLicencia.Size = new Size(505, 16);
            lblLicencia.Font = FInfo;
            lblLicencia.ForeColor = Ambar;
            lblLicencia.Visible = false;

            lblEspacio = new Label();
            lblEspacio.Location = new Point(20, 190);
            lblEspacio.Size = new Size(505, 50);
            lblEspacio.Font = FInfo;
            lblEspacio.ForeColor = GrisClaro;

            cardAct.Controls.AddRange(new Control[] {
                rbCompleto, rbZonas, rbNada, rbSoloRadares, rbSoloSave, rbSoloPoi, sep,
                chkTomTom, chkRadares, chkSave, chkVoces, chkPhoneme, lblPoiResumen, lblLicencia, lblEspacio });
            // Called only after every option control has been added to cardAct, so it can position
            // controls that are already in the card.
            ColocarOpciones(false, true, true, true, false);

            // ----------------- el proceso ----------------------------------
            TarjetaVisual cardProc = Carta(580, 72, 520, 318, "PROCESO", Estilo.Sincro);

            // The step list is built from NombresPasos. It is reset to zero completed steps at the
            // end of the constructor through PasosHechos(0).
            pasos = new Pasos(NombresPasos);
            pasos.Location = new Point(14, 38);
            pasos.Size = new Size(268, 212);

            lblPct = new Label();
            lblPct.Text = "";
            lblPct.Font = FPct;
            lblPct.ForeColor = Azul;
            lblPct.Location = new Point(286, 30);
            lblPct.Size = new Size(214, 56);
            lblPct.TextAlign = ContentAlignment.MiddleRight;

            lblFase = new Label();
            lblFase.Text = "";
            lblFase.Font = FFase;
            lblFase.ForeColor = Azul;
            lblFase.Location = new Point(286, 88);
            lblFase.Size = new Size(214, 18);
            lblFase.TextAlign = ContentAlignment.MiddleRight;

            lblBytes = new Label();
            lblBytes.Text = "";
            lblBytes.Font = FDato;
            lblBytes.ForeColor = Gris;
            lblBytes.Location = new Point(286, 116);
            lblBytes.Size = new Size(214, 20);
            lblBytes.TextAlign = ContentAlignment.MiddleRight;

            lblVelocidad = new Label();
            lblVelocidad.Text = "";
            lblVelocidad.Font = FInfo;
            lblVelocidad.ForeColor = GrisClaro;
            lblVelocidad.Location = new Point(286, 138);
            lblVelocidad.Size = new Size(214, 18);
            lblVelocidad.TextAlign = ContentAlignment.MiddleRight;

            lblQueda = new Label();
            lblQueda.Text = "";
            lblQueda.Font = FInfo;
            lblQueda.ForeColor = GrisClaro;
            lblQueda.Location = new Point(286, 158);
            lblQueda.Size = new Size(214, 18);
            lblQueda.TextAlign = ContentAlignment.MiddleRight;

            // The photo box and the offer panel overlap the percentage and byte labels on the
            // right half of the process card. Both start hidden, so the numeric labels show by
            // default.
            pbFoto = new PictureBox();
            pbFoto.Location = new Point(288, 24);
            pbFoto.Size = new Size(212, 96);
            pbFoto.SizeMode = PictureBoxSizeMode.Zoom;
            pbFoto.BackColor = Color.White;
            pbFoto.Visible = false;

            cardOferta = new Panel();
            cardOferta.Location = new Point(288, 126);
            cardOferta.Size = new Size(212, 122);
            // The offer panel's background is a softened version of the amber accent, built with
            // Estilo.Suave and a factor of 0.9.
            cardOferta.BackColor = Estilo.Suave(Ambar, 0.9);
            cardOferta.Visible = false;

            lblOfertaPct = new Label();
            lblOfertaPct.Text = "-30 %";
            lblOfertaPct.Font = Estilo.Fuente("Segoe UI Semibold", 15f);
            lblOfertaPct.ForeColor = Ambar;
            lblOfertaPct.Location = new Point(10, 8);
            lblOfertaPct.Size = new Size(70, 26);
            cardOferta.Controls.Add(lblOfertaPct);
            cardOferta.Controls.Add(new Label
            {
                Text = "¿Hora de cambiar\ntu GPS?",
                Font = Estilo.Fuente("Segoe UI Semibold", 9.5f),
                ForeColor = Gris,
                Location = new Point(82, 6),
                Size = new Size(122, 32)
            });
            lblOfertaTexto = new Label();
            lblOfertaTexto.Text = "Mapas, radares y POI\ngratis de por vida.";
            lblOfertaTexto.Font = FInfo;
            lblOfertaTexto.ForeColor = GrisClaro;
            lblOfertaTexto.Location = new Point(10, 38);
            lblOfertaTexto.Size = new Size(194, 42);
            cardOferta.Controls.Add(lblOfertaTexto);
            btnTienda = Boton("Elige el tuyo", 10, 84, 194, 30, Ambar, 10f, MasIconos.Carrito);
            cardOferta.Controls.Add(btnTienda);

            barra = new Barra();
            barra.Location = new Point(20, 256);
            barra.Size = new Size(480, 12);

            lblEstado = new LineaEstado();
            lblEstado.Text = "";
            lblEstado.Font = FAyuda;
            lblEstado.ForeColor = Gris;
            lblEstado.Location = new Point(20, 276);
            lblEstado.Size = new Size(480, 36);

            // pbFoto and cardOferta are listed before the numeric labels, so when they are made
            // visible they are drawn in front of them.
            cardProc.Controls.AddRange(new Control[] { pasos, pbFoto, cardOferta, lblPct, lblFase, lblBytes, lblVelocidad, lblQueda, barra, lblEstado });

            // ----------------- los botones de abajo ---
            btnActualizar = Boton("ACTUALIZAR MI GPS", 580, 400, 520, 62, Azul, 16f, Estilo.Descarga);
            // The main action button starts disabled and is not enabled anywhere in this
            // constructor.
            btnActualizar.Enabled = false;

            // The result card gets no title or icon. Its large title label plays that role
            // instead.
            cardResultado = Carta(580, 472, 520, 164, null, null);   // sin cabecera: el título es el del resultado

            insResultado = new Insignia();
            insResultado.Location = new Point(16, 12);
            insResultado.Size = new Size(36, 36);
            insResultado.Visible = false;

            lblResTitulo = new Label();
            lblResTitulo.Text = "";
            lblResTitulo.Font = FResTitulo;
            lblResTitulo.Location = new Point(60, 18);
            lblResTitulo.Size = new Size(445, 26);

            lblResTexto = new Label();
            lblResTexto.Text = "";
            lblResTexto.Font = FResTexto;
            lblResTexto.ForeColor = Gris;
            lblResTexto.Location = new Point(20, 52);
            lblResTexto.Size = new Size(485, 80);

            lnkCopia = new LinkLabel();
            lnkCopia.Location = new Point(20, 133);
            lnkCopia.Size = new Size(485, 20);
            lnkCopia.Visible = false;
            lnkCopia.AutoEllipsis = true;

            // El estreno de la versión, encima de todo lo del resultado.
            lblNovedad = new Label();
            lblNovedad.Text = "";
            lblNovedad.Font = FNovedad;
            lblNovedad.ForeColor = Azul;
            lblNovedad.Visible = false;
            lblNovedad.TextAlign = ContentAlignment.MiddleCenter;
            lblNovedad.Location = new Point(16, 14);
            lblNovedad.Size = new Size(488, 136);

            btnSobrantes = new BotonSecundario();
            btnSobrantes.Text = "Revisar las carpetas que sobran";
            btnSobrantes.Icono = MasIconos.Limpiar;
            btnSobrantes.Location = new Point(20, 122);
            btnSobrantes.Size = new Size(280, 32);
            btnSobrantes.Visible = false;

            btnBorrarDescargas = new BotonSecundario();
            btnBorrarDescargas.Text = "Borrar descargas";
            btnBorrarDescargas.Icono = MasIconos.Limpiar;
            btnBorrarDescargas.Location = new Point(262, 124);
            btnBorrarDescargas.Size = new Size(243, 32);
            btnBorrarDescargas.Visible = false;

            cardResultado.Controls.AddRange(new Control[] { insResultado, lblResTitulo, lblResTexto, lnkCopia, btnSobrantes, btnBorrarDescargas });
            // lblNovedad is added after the other result controls, which puts it at the back.
            // BringToFront then moves it above all of them, so the version message covers the
            // result area when shown.
            cardResultado.Controls.Add(lblNovedad);
            lblNovedad.BringToFront();

            btnAvanzadas = new BotonSecundario();
            btnAvanzadas.Text = "Opciones avanzadas";
            btnAvanzadas.Icono = MasIconos.Ajustes;
            btnAvanzadas.Location = new Point(580, 664);
            btnAvanzadas.Size = new Size(200, 32);

            btnLimpiar = new BotonSecundario();
            btnLimpiar.Text = "Liberar espacio en el ordenador";
            btnLimpiar.Icono = MasIconos.Limpiar;
            // This button is created with the main controls but is added to the advanced-options
            // dialog, so its location is relative to that dialog and not to the design panel.
            btnLimpiar.Location = new Point(18, 250);
            btnLimpiar.Size = new Size(380, 32);

            btnCancelar = Boton("Cancelar la actualización", 856, 660, 244, 40, Rojo, 10.5f, MasIconos.Cancelar);
            // The cancel button occupies the same bottom-right corner as btnQuitarPaises and
            // starts hidden, so only one of the two shows at a time.
            btnCancelar.Visible = false;

            btnQuitarPaises = new BotonSecundario();
            btnQuitarPaises.Text = "Hacer sitio en el GPS";
            btnQuitarPaises.Icono = MasIconos.Limpiar;
            btnQuitarPaises.Location = new Point(856, 664);
            btnQuitarPaises.Size = new Size(244, 32);
            // "Make room on the GPS" starts disabled, like the main action button.
            btnQuitarPaises.Enabled = false;

            lienzo = new Panel();                               // el diseño entero, que se reescala
            lienzo.Location = new Point(0, 0);
            // The design panel gets a fixed design size and holds every main control. Scaling and
            // centring are left to ApuntarDiseno and CentrarLienzo.
            lienzo.Size = Diseno;
            lienzo.BackColor = Fondo;
            lienzo.Controls.AddRange(new Control[] { cabecera, cardGps, cardAct, cardProc, btnActualizar, cardResultado, btnQuitarPaises, btnAvanzadas, btnCancelar });
            Controls.Add(lienzo);

            ApuntarDiseno(lienzo);
            // Resize keeps the panel centred. The direct call just after handles the first layout,
            // before any resize has happened.
            Resize += delegate { CentrarLienzo(); };
            CentrarLienzo();

            // ----------------- ventana de opciones avanzadas ---------------
            formAvanzadas = new Form();
            formAvanzadas.Text = "Opciones avanzadas";
            formAvanzadas.Font = FNormal;
            formAvanzadas.BackColor = Color.White;
            formAvanzadas.ClientSize = new Size(820, 370);
            formAvanzadas.FormBorderStyle = FormBorderStyle.FixedDialog;
            formAvanzadas.StartPosition = FormStartPosition.CenterParent;
            formAvanzadas.MaximizeBox = false;
            formAvanzadas.MinimizeBox = false;
            formAvanzadas.ShowInTaskbar = false;

            Label lblZonas = new Label();
            lblZonas.Text = "Zonas: marca las que quieras (la Base va siempre). Al marcar una se pone 'Solo algunas zonas':";
            lblZonas.ForeColor = GrisClaro;
            lblZonas.Location = new Point(18, 14);
            lblZonas.Size = new Size(400, 40);

            lstZonas = new CheckedListBox();
            lstZonas.Location = new Point(18, 52);
            lstZonas.Size = new Size(380, 190);
            // Sin CheckOnClick la primera pulsación solo selecciona la fila y no marca ninguna.
            lstZonas.CheckOnClick = true;
            lstZonas.BorderStyle = BorderStyle.FixedSingle;

            chkTarjeta = new CheckBox();
            chkTarjeta.Text = "Instalar en la tarjeta de memoria (GPS con poca memoria)";
            chkTarjeta.Location = new Point(18, 290);
            chkTarjeta.Size = new Size(420, 24);

            lblPoi = new Label();
            lblPoi.Text = "Puntos de interés (POI) de cada programa, según el vehículo:";
            lblPoi.ForeColor = GrisClaro;
            lblPoi.Location = new Point(420, 14);
            lblPoi.Size = new Size(390, 36);
            lblPoi.Visible = false;

            Button btnOk = Boton("Aceptar", 18, 322, 784, 36, Azul, 10.5f, null);
            // Setting DialogResult makes this button close the dialog with OK when the dialog is
            // shown modally. Together with AcceptButton, Enter does the same.
            btnOk.DialogResult = DialogResult.OK;

            formAvanzadas.Controls.AddRange(new Control[] { lblZonas, lstZonas, btnLimpiar, chkTarjeta, lblPoi, btnOk });

            btnLimpiar.Click += delegate { Limpiar(); };
            btnAvanzadas.Click += delegate { AbrirAvanzadas(); };
            btnCancelar.Click += delegate { CancelarActualizacion(); };
            btnSobrantes.Click += delegate { RevisarSobrantes(); };
            // Opening the store is best effort. The attempt is logged first, and if launching the
            // address fails the error is only logged and the window carries on.
            btnTienda.Click += delegate {
                Registro.Escribir("El cliente abre la tienda desde el programa");
                try { Process.Start(Config.Tienda); }
                catch (Exception ex) { Registro.Escribir("No se ha podido abrir la tienda: " + ex.Message); }
            };
            btnBorrarDescargas.Click += delegate { BorrarDescargas(); };
            btnQuitarPaises.Click += delegate { AbrirQuitarPaises(); };    // formulario propio: un listado por cada país
            lnkManual.LinkClicked += delegate
            {
                // The manual opens under Config.RaizPublica. A launch failure is logged and
                // nothing is shown to the user.
                try { Process.Start(Config.RaizPublica + "manual/wince/manual-actualizador-evvomex.html"); }
                catch (Exception ex) { Registro.Escribir("No he podido abrir el manual: " + ex.Message); }
            };
            lnkTecnico.LinkClicked += delegate
            {
                InfoTecnica();                              // los datos van al día, también solo para verlos
                // The technical window is owned by this form. If it is already open, only Activate
                // runs, so a second click brings it forward instead of opening a copy.
                if (!formTecnico.Visible) formTecnico.Show(this);
                formTecnico.Activate();
            };
            btnBuscar.Click += delegate { Buscar(null, true); };
            lnkCarpeta.LinkClicked += delegate
            {
                // The folder dialog is disposed in finally, whether or not a folder was chosen.
                // Cancelling starts no search.
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "Elige la unidad o la carpeta del GPS";
                try
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK) Buscar(dlg.SelectedPath, false);
                }
                finally { dlg.Dispose(); }
            };
            rbZonas.CheckedChanged += delegate
            {
                // The advanced dialog opens only when the user picks this option themselves. The
                // Focused check filters out the case where lstZonas's handler sets Checked from
                // code. It also needs a detected device, no update in progress and interactive
                // mode.
                if (rbZonas.Checked && rbZonas.Focused && gps != null && !trabajando && !op.Auto) AbrirAvanzadas();
                Recalcular();
            };
            lstZonas.ItemCheck += delegate(object s, ItemCheckEventArgs e)
            {
                // Row 0 is the base zone. Forcing NewValue to Checked means any attempt to clear
                // it is undone before it takes effect.
                if (e.Index == 0) e.NewValue = CheckState.Checked;          // la Base, siempre
                // ItemCheck fires before the list's checked state changes. For that reason,
                // switching to "only some zones" and Recalcular are both queued with BeginInvoke,
                // so they run after the new check state is stored.
                if (e.Index > 0 && e.NewValue == CheckState.Checked && formAvanzadas.Visible
                    && !rbZonas.Checked)
                    this.BeginInvoke((MethodInvoker)delegate { rbZonas.Checked = true; });  // en cuanto termine de marcarse
                this.BeginInvoke((MethodInvoker)Recalcular);       // en cuanto acabe de marcarse
            };
            chkTomTom.CheckedChanged += delegate { Recalcular(); };
            chkSave.CheckedChanged += delegate { Recalcular(); };
            chkRadares.CheckedChanged += delegate { Recalcular(); };
            chkVoces.CheckedChanged += delegate { Recalcular(); };
            chkPhoneme.CheckedChanged += delegate { Recalcular(); };
            chkTarjeta.CheckedChanged += delegate { Recalcular(); };
            // Solo radares, solo configuración y solo POI: con cualquiera de las tres marcada,
            // las demás opciones se apagan.
            EventHandler radioSolo = delegate
            {
                bool solo = rbSoloRadares.Checked || rbSoloSave.Checked || rbSoloPoi.Checked;
                Control[] extras = new Control[] { chkTomTom, chkSave, chkRadares, chkVoces, chkPhoneme };
                foreach (Control c in extras) c.Enabled = !solo;
                // When any "only X" choice is active, the extra-maps checkbox is also cleared, so
                // a disabled but checked box cannot leave those maps selected.
                if (solo) chkTomTom.Checked = false;
                Recalcular();
            };
            rbSoloRadares.CheckedChanged += radioSolo;
            rbSoloSave.CheckedChanged += radioSolo;
            rbSoloPoi.CheckedChanged += radioSolo;
            rbNada.CheckedChanged += delegate
            {
                chkTomTom.Enabled = !rbNada.Checked;
                // Leaving "don't change maps" restores the extra-maps checkbox to hayTomTom, which
                // is true only if the device has those maps. Choosing it clears and locks the
                // checkbox.
                if (rbNada.Checked) chkTomTom.Checked = false; else chkTomTom.Checked = hayTomTom;
                Recalcular();
            };
            btnActualizar.Click += delegate { Empezar(); };
            lnkPedido.LinkClicked += delegate { CambiarPedido(); };
            lnkCopia.LinkClicked += delegate
            {
                // Opens the backup folder in Explorer only when an update object exists and has a
                // backup path. The path is quoted so folders with spaces open correctly.
                if (act != null && act.CarpetaCopia != null)
                    Process.Start("explorer.exe", "\"" + act.CarpetaCopia + "\"");
            };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // The confirmation appears only while work is running and only in interactive
                // mode. In automatic mode the window closes without asking.
                if (trabajando && !op.Auto)
                {
                    // Any answer other than Yes cancels the close and leaves the update running.
                    if (MessageBox.Show(this, "Está actualizando. Si cierras ahora, el GPS se puede quedar a medias.\n\n"
                        + "¿Cerrar de todas formas?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                        e.Cancel = true;
                }
            };

            formAvanzadas.AcceptButton = btnOk;

            // ----------------- ventana del modo técnico --------------------
            formTecnico = new Form();
            formTecnico.Text = "EvvoMex - Modo técnico";
            formTecnico.Font = FNormal;
            formTecnico.BackColor = Color.White;
            formTecnico.ClientSize = new Size(1000, 520);
            formTecnico.StartPosition = FormStartPosition.CenterParent;
            formTecnico.ShowInTaskbar = false;

            lblTecInfo = new Label();
            lblTecInfo.ForeColor = Gris;
            lblTecInfo.Dock = DockStyle.Top;
            lblTecInfo.Height = 70;
            lblTecInfo.Padding = new Padding(10, 8, 10, 4);
            lblTecInfo.Font = new Font("Consolas", 9f);

            txt = new TextBox();
            txt.Dock = DockStyle.Fill;
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Both;
            txt.WordWrap = false;
            txt.Font = new Font("Consolas", 9f);
            txt.BackColor = Color.FromArgb(248, 250, 252);

            // txt (Fill) is added before lblTecInfo (Top). Docking lays out from the back of the
            // collection, so the label takes the top strip first and the text box fills the rest.
            formTecnico.Controls.Add(txt);
            formTecnico.Controls.Add(lblTecInfo);
            formTecnico.FormClosing += delegate(object s, FormClosingEventArgs e)   // se esconde, no muere
            {
                // A user close only hides the window, so the same instance, with its accumulated
                // log text, is reused by the technical-mode link. Other close reasons, such as the
                // application exiting, go ahead normally.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; formTecnico.Hide(); }
            };

            // ----------------- ayudas ------
            ayuda.SetToolTip(rbNada, "Para poner solo radares, voces, POI o la configuración, sin volver a copiar los mapas.");
            ayuda.SetToolTip(chkTomTom, "Los mapas que usan los programas X-14 A y X-14 B (en el GPS, la carpeta iGO9). Solo sale si tu GPS los usa.");
            ayuda.SetToolTip(chkSave, "Guarda tu configuración en el ordenador, deja la del GPS como nueva y te devuelve tus favoritos.");
            ayuda.SetToolTip(chkRadares, "Pone los radares nuevos en cada programa. Tus radares propios no se tocan.");
            ayuda.SetToolTip(chkVoces, "Con estas voces el GPS no se queda sin voz. Las viejas quedan en la copia de seguridad.");
            ayuda.SetToolTip(chkPhoneme, "Los phoneme solo sirven para pronunciar los nombres de calle y son de los mapas viejos. Se quitan para dejar sitio, y también el renglón del SYS.TXT que los nombraba. No se guarda copia de los phoneme; del SYS.TXT sí.");
            ayuda.SetToolTip(chkTarjeta, "Para GPS con poca memoria interna. Copia TODO a la tarjeta, deja el SYS en SDMMC e instala los mapas nuevos en la tarjeta. La memoria interna no se toca.");

            // Network notices may arrive from any thread. They are always logged, and they reach
            // the UI only if the handle exists and the form is not disposed, marshalled with
            // BeginInvoke.
            Red.Avisar = delegate(string t)
            {
                Registro.Escribir("Aviso al cliente: " + t);
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    // During an update the notice replaces the status line and marks the step list
                    // with a warning, except for the exact "connection restored" message, which
                    // clears it. When idle, it goes to the GPS help text instead.
                    if (trabajando) { lblEstado.Text = t; pasos.Advertencia(t != "Conexión restablecida."); }
                    else lblAyudaGps.Text = t;
                });
            };

            // Each log line is also copied to the technical window's text box through BeginInvoke.
            // Lines written before the handle exists appear only in the log, not in the box.
            Registro.Linea += delegate(string t)
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    txt.AppendText(t + Environment.NewLine);
                });
            };

            // The watcher timer ticks every 2500 ms, 2.5 seconds, and calls Vigilar. It is created
            // here but not started in this constructor.
            vigia = new System.Windows.Forms.Timer();
            vigia.Interval = 2500;
            vigia.Tick += delegate { Vigilar(); };

            Shown += delegate
            {
                // With Config.SoloFotos set, nothing else runs on Shown: no log line, no version
                // check and no search.
                if (Config.SoloFotos) return;
                Registro.Escribir("Actualizador 3.5 arrancado" + (op.Auto ? " en modo automatico" : ""));
                if (op.Auto)
                {
                    // In automatic mode the version check runs synchronously before the device is
                    // searched. When Novedad.Bloquea is set, exit code 5 is stored and the window
                    // closes without touching the GPS.
                    Novedad.Mirar();
                    if (Novedad.Bloquea)
                    {
                        Registro.Escribir("Esta version (3.5) ya no vale: la minima es la "
                            + Novedad.Minima + ". No se toca el GPS.");
                        CodigoSalida = 5;
                        Close();
                        return;
                    }
                    // Automatic mode searches the folder given in the options, passing false as
                    // the second argument, just as a manually chosen folder does.
                    Buscar(op.Carpeta, false);
                }
                else
                {
                    // Arrancar runs first so interactive startup does not wait on the network.
                    Arrancar();
                    // El aviso de versión nueva no puede costarle un segundo al arranque: se baja a
                    // parte y la cinta se pinta en cuanto llega (si no llega, como hasta hoy).
                    Task.Run(delegate { Novedad.Mirar(); })
                        .ContinueWith(delegate(Task t)
                        {
                            // ContinueWith has no options here, so it runs even if the background
                            // check throws. PonerNovedad is called on the UI thread whatever the
                            // outcome, and only while the form is still alive.
                            if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)PonerNovedad);
                        });
                }
            };

            // Estado inicial.
            PasosHechos(0);
            Resultado(GrisClaro, "", "Conecta el GPS: el programa lo detecta, comprueba qué necesita y te deja pulsar ACTUALIZAR MI GPS.");
            InfoTecnica();
        }
    }
}
