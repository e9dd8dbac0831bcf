/*
 * Event handlers and code-built dialogs for the updater window. Most button, link and check-box
 * handlers just forward to other methods of this partial class, such as Recalcular, Buscar or
 * Empezar. Callbacks from the network, the log and the update object (Red_Avisar, Registro_Linea
 * and the act_ methods) can arrive off the UI thread, so they reach the labels through
 * BeginInvoke. Shared state read here includes trabajando (an update is running), pasoActual and
 * op.Auto, which skips every prompt. On Shown, automatic mode checks Novedad synchronously and may
 * exit with code 5; interactive mode checks in the background and then queues PonerNovedad.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvvoMex
{
  internal partial class Ventana : Form {
    // Los colores de marca y los dibujos del actualizador los lleva Estilo.

    private void AbrirNovedad()
    {
      // Bloquea takes precedence over EstaRetirada, and both over the ordinary notice. The same
      // order picks the text below and the close button's label.
      var titulo=Novedad.Bloquea ? "Esta versión ya no vale" : Novedad.EstaRetirada ? "Esta versión tiene un fallo" : "Hay una versión nueva del actualizador";
      // The date suffix is only added to the ordinary notice, and only when Fecha is non-empty;
      // with an empty Fecha the text ends right after Nueva and a period.
      var texto=Novedad.Bloquea ? "Tienes la versión 3.5 y ya no funciona con el servidor. Baja la "+Novedad.Nueva+": es un momento." : Novedad.EstaRetirada ? "La versión 3.5 que tienes tiene un fallo. Cámbiala por la " +Novedad.Nueva+ ", que es la buena." : "Tienes la 3.5 y ya está la "+Novedad.Nueva + (Novedad.Fecha.Length>0?" ("+Novedad.Fecha+")":"")+".";

      // Every control below is placed at absolute coordinates that fit this fixed 600×390 client
      // area, so changing the size means moving them too.
      var caja=new Form(); caja.Text="Versión nueva del actualizador"; caja.Font=this.Font; caja.BackColor=Color.White; caja.ClientSize=new Size(600,390);
      caja.FormBorderStyle=FormBorderStyle.FixedDialog; caja.StartPosition=FormStartPosition.CenterParent; caja.MaximizeBox=false; caja.MinimizeBox=false; caja.ShowInTaskbar=false;
      var lTitulo=new Label(); lTitulo.Text=titulo; lTitulo.Font=new Font("Segoe UI Semibold",13.5f); lTitulo.ForeColor=Gris; lTitulo.Location=new Point(24,22); lTitulo.Size=new Size(552,32);
      var lTexto=new Label(); lTexto.Text=texto; lTexto.ForeColor=Gris; lTexto.Location=new Point(24,58); lTexto.Size=new Size(552,42);

      var queCambia=new Label(); queCambia.Text="QUÉ CAMBIA"; queCambia.Font=FDatoNombre; queCambia.ForeColor=GrisClaro; queCambia.Location=new Point(24,104); queCambia.Size=new Size(552,16);
      // CRLF is first reduced to LF so the second replace cannot double it, then each LF becomes
      // Environment.NewLine, because a multiline TextBox only breaks lines on CRLF. Empty notes
      // show a placeholder instead.
      var notas=new TextBox(); notas.Text=Novedad.Notas.Length>0 ? Novedad.Notas.Replace("\r\n","\n").Replace("\n",Environment.NewLine) : "(sin notas)";
      notas.Multiline=true; notas.ReadOnly=true; notas.ScrollBars=ScrollBars.Vertical;
      notas.BackColor=Color.FromArgb(247,249,252); notas.BorderStyle=BorderStyle.FixedSingle;
      notas.Location=new Point(24,122); notas.Size=new Size(552,118); notas.TabStop=false;

      // While trabajando is true the note warns in amber and the download button is disabled a few
      // lines below, so the version cannot be switched mid-update.
      var lNota=new Label(); lNota.Text=trabajando?"Espera a que termine la actualización del GPS para cambiar de versión.":"Tu programa de ahora no se toca: la nueva se guarda a su lado y se abre sola.";
      lNota.ForeColor=trabajando?Ambar:GrisClaro; lNota.Location=new Point(24,248); lNota.Size=new Size(552,36);

      var bajar=Boton("Descargar la versión nueva",24,300,330,52,Verde,11.0f,Estilo.Descarga);
      var luego=Boton(Novedad.Bloquea ? "Cerrar" : "Ahora no",366,300,210,52,Azul,11.0f,null);
      bajar.Enabled=!trabajando;
      // Esc and "Ahora no" both end the dialog with Cancel, which leaves lista false, so nothing
      // is launched afterwards.
      luego.DialogResult=DialogResult.Cancel; caja.CancelButton=luego;

      // Receives the path returned by Novedad.Descargar; null means the download failed. The click
      // handler's closure sets it, and it is read again after ShowDialog returns.
      string hecha=null;
      bajar.Click+=delegate {
        bajar.Enabled=false; luego.Visible=false; lNota.ForeColor=GrisClaro;
        lNota.Text="Bajando la versión "+Novedad.Nueva+"…";
        // The download runs on a pool thread, and its progress callback (done, total, bytes per
        // second) is marshalled to this window. Remaining time is (t-h)/bps: 20 MB left at 2 MB/s
        // passes 10 seconds to Util.Duracion. With bps at 0 the suffix is left out, avoiding a
        // division by zero.
        Task.Run(delegate { hecha=Novedad.Descargar(delegate(long h,long t,double bps){BeginInvoke((Action)delegate{ lNota.Text="Bajando la versión "+Novedad.Nueva+": "+Util.Tam(h)+" de "+Util.Tam(t)+(bps>0?"   ·   "+Util.Duracion((t-h)/bps)+" que queda":"");});}); })
        .ContinueWith(delegate{
          // ContinueWith runs whether the task finished or threw, so an exception also leaves
          // hecha null. The handle check avoids BeginInvoke on a window that is already gone.
          if(IsHandleCreated && !IsDisposed) BeginInvoke((Action)delegate{
            // On failure the buttons come back and Novedad.Error is shown in red, so the user can
            // retry or leave.
            if(hecha==null){ bajar.Enabled=true; luego.Visible=true; lNota.ForeColor=Rojo; lNota.Text=Novedad.Error; return; }
            // Setting OK before closing is what makes ShowDialog return OK and lista become true.
            caja.DialogResult=DialogResult.OK; caja.Close();
          });
        });
      };
      caja.Controls.AddRange(new Control[]{lTitulo,lTexto,queCambia,notas,lNota,bajar,luego});

      bool lista;
      // A form shown with ShowDialog is not disposed when it closes, so the using block disposes
      // it once the result has been read.
      using (caja) lista=caja.ShowDialog(this)==DialogResult.OK;
      // The prompt only appears when the dialog ended in OK with a path. Yes starts the new
      // executable and closes this window, which goes through Ventana_FormClosing. If
      // Process.Start throws, the path is shown so the user can open it manually.
      if(lista && hecha!=null && MessageBox.Show(this,"La versión "+Novedad.Nueva+" está lista y comprobada en:\n\n"+hecha+"\n\n¿La abro ahora? Este programa se cerrará.","Versión nueva",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
        try { Process.Start (hecha); Close (); }
        catch(Exception e){ MessageBox.Show (this, "No se ha podido abrir: "+e.Message+"\nÁbrela tú con doble clic en:\n"+hecha); }
    }

    /// <summary>
    /// Returns true only when the red "Cancelar" button, whose result is Yes, is clicked.
    /// </summary>
    private bool ConfirmarCancelar()
    {
      var caja=new Form(); caja.Text="Cancelar la actualización"; caja.Font=this.Font; caja.BackColor=Color.White; caja.ClientSize=new Size(560,220);
      caja.FormBorderStyle=FormBorderStyle.FixedDialog; caja.StartPosition=FormStartPosition.CenterParent; caja.MaximizeBox=false; caja.MinimizeBox=false; caja.ShowInTaskbar=false;
      var lTitulo=new Label(); lTitulo.Text="¿Quieres cancelar la actualización?"; lTitulo.Font=new Font("Segoe UI Semibold",13.5f); lTitulo.ForeColor=Gris; lTitulo.Location=new Point(24,26); lTitulo.Size=new Size(512,32);
      var lTexto=new Label(); lTexto.Text="La actualización se detendrá de forma segura."; lTexto.ForeColor=Gris; lTexto.Location=new Point(24,62); lTexto.Size=new Size(512,40);
      var cancela=Boton("Continuar actualización",24,126,300,52,Azul,11.0f,Estilo.Sincro);
      var ok=Boton("Cancelar",336,126,200,52,Rojo,11.0f,MasIconos.Cancelar);
      cancela.DialogResult=DialogResult.No; ok.DialogResult=DialogResult.Yes;
      caja.Controls.AddRange(new Control[]{lTitulo,lTexto,cancela,ok});
      // Both Enter and Esc map to "Continuar actualización", so a stray key press keeps the update
      // running.
      caja.AcceptButton=cancela; caja.CancelButton=cancela;
      using (caja) return caja.ShowDialog(this)==DialogResult.Yes;
    }

    // ---- Lista de zonas (desde la web) ----
    class Zona { public string Id, Texto; public override string ToString() { return Texto; } }
    /// <summary>
    /// Zona and ItemPoi override ToString so list controls display Texto while the code keeps Id or
    /// Producto.
    /// </summary>
    class ItemPoi { public string Producto, Texto; public override string ToString() { return Texto; } }

    /// <summary>
    /// Paints the progress in amber and moves the step indicator to at least index 2, so a
    /// cancellation during the early steps still lands on the download step.
    /// </summary>
    private void Cancelada() {
      lblPct.ForeColor=Ambar;
      PonerPaso(Math.Max(pasoActual,2), false);
      pasos.Advertencia(true);
      lblFase.ForeColor=Ambar; barra.ColorBarra=Ambar;
      lblVelocidad.Text=""; lblQueda.Text="";
      lblEstado.Text="Actualización cancelada.";
      Resultado(Ambar,"ACTUALIZACIÓN CANCELADA","No se ha tocado nada del GPS.\n"+
        "Lo que ya se ha descargado se guarda: al pulsar ACTUALIZAR MI GPS sigue desde donde se quedó.");
    }

    static readonly Color Azul=Estilo.Azul, AzulOscuro=Estilo.AzulOscuro, Fondo=Estilo.Fondo, Borde=Estilo.Borde, Rojo=Estilo.Rojo, Verde=Estilo.Verde, Ambar=Estilo.Ambar, Gris=Estilo.Gris, GrisClaro=Estilo.GrisClaro;
    /// <summary>
    /// FasesMayus and NombresPasos each hold seven entries.
    /// </summary>
    static readonly string[] FasesMayus=new string[]{"GPS DETECTADO","COMPROBANDO","DESCARGANDO MAPAS","COPIA DE SEGURIDAD","INSTALANDO EN EL GPS","VERIFICANDO","FINALIZADO"};

    static readonly Font FNovedad=new Font("Segoe UI",15f,FontStyle.Bold);
    static readonly Font FAvisoNuevos=new Font("Segoe UI",10f,FontStyle.Bold);
    static readonly Size Diseno=new Size(1120,710);
    static readonly string[] NombresDatos=new string[]{"Modelo","Sistema","ID de la memoria","Programas","Mapas del navegador","Mapas de los X-14 A y B","Espacio libre"};
    static readonly string[] NombresPasos=new string[]{"GPS detectado","Comprobando el GPS y el espacio","Descargando los archivos","Copia de seguridad en el ordenador","Quitando los viejos e instalando","Verificando la instalación","Finalizado"};
    /// <summary>
    /// This captures the model after an optional "PRO"/"PROO", in any case. For example, "EvvoMex
    /// X-14A" gives group 2 = "X-14A".
    /// </summary>
    static readonly Regex ModeloRx=new Regex("^NAVI\\s*(PROO?\\s*)?(X-?\\d+\\w*)", RegexOptions.IgnoreCase);
    static readonly string[] CarpetasDeGps=new string[]{"iGO_Israel","iGO_Luna","iGO_Pal","iGO8","iGO9"};

    void btnNovedad_Click(object sender, EventArgs e) { AbrirNovedad (); }

    void Ventana_Resize(object sender, EventArgs e) { CentrarLienzo (); }

    /// <summary>
    /// Only a close started by the user is turned into a hide, so lnkTecnico can show the same
    /// window again; other close reasons let it close.
    /// </summary>
    void formTecnico_FormClosing(object sender, FormClosingEventArgs e) {
      if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; formTecnico.Hide (); }
    }

    void btnBuscar_Click(object sender, EventArgs e) {
      Buscar (null, true);
    }

    void lnkCarpeta_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {

      var d = new FolderBrowserDialog {
        Description = "Elige la unidad o la carpeta del GPS",
      };
      using (d) { if (d.ShowDialog (this) == DialogResult.OK) Buscar (d.SelectedPath, false); }
    }
    /// <summary>
    /// Advanced options open only when a GPS is loaded, no update is running and the mode is not
    /// automatic. Recalcular runs in every case, including when the radio is cleared.
    /// </summary>
    void rbZonas_CheckedChanged(object sender, EventArgs e) { if (rbZonas.Checked && gps != null && !trabajando && !op.Auto) AbrirAvanzadas(); Recalcular(); }
    void lstZonas_ItemCheck(object sender, ItemCheckEventArgs e) {
      if (e.Index == 0) e.NewValue = CheckState.Checked; // la 1ª opción siempre marcada
          // Checking any zone other than the first, while the advanced window is open, selects
          // rbZonas. This is deferred with BeginInvoke so it does not run inside the ItemCheck
          // event.
          if (e.Index > 0 && e.NewValue == CheckState.Checked)
            if(formAvanzadas.Visible && !rbZonas.Checked)
              BeginInvoke ((MethodInvoker)delegate { rbZonas.Checked=true; });
      // ItemCheck fires before the list applies the new state, so Recalcular is queued to see the
      // updated checks.
      BeginInvoke ((MethodInvoker)Recalcular);
    }
    void chkTomTom_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void chkSave_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void chkRadares_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void chkVoces_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void chkPhoneme_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void chkTarjeta_CheckedChanged(object sender, EventArgs e) {
      Recalcular();
    }
    void rbSolo_CheckedChanged(object sender, EventArgs e) {
      // Any of the three "solo" radios disables the five content check boxes and clears TomTom.
      // Leaving them re-enables the boxes but does not check TomTom again.
      bool solo = rbSoloRadares.Checked || rbSoloSave.Checked || rbSoloPoi.Checked;
      foreach (Control c in new Control[]{chkTomTom, chkSave, chkRadares, chkVoces, chkPhoneme})
        c.Enabled = !solo;
      if (solo) chkTomTom.Checked = false;
      Recalcular();
    }
    void rbNada_CheckedChanged(object sender, EventArgs e) {
      chkTomTom.Enabled = !rbNada.Checked;
      if (rbNada.Checked) chkTomTom.Checked = false;
      else chkTomTom.Checked = hayTomTom;
      Recalcular();
    }
    void btnActualizar_Click(object sender, EventArgs e) {
      Empezar();
    }
    void lnkPedido_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      CambiarPedido();
    }
    void lnkCopia_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      // The folder is quoted so a path with spaces reaches explorer.exe as a single argument.
      if (act!=null && act.CarpetaCopia!=null) Process.Start ("explorer.exe", "\""+act.CarpetaCopia+"\"");
    }
    void btnLimpiar_Click(object sender, EventArgs e) {
      Limpiar();
    }
    void btnAvanzadas_Click(object sender, EventArgs e) {
      AbrirAvanzadas();
    }
    void btnCancelar_Click(object sender, EventArgs e) {
      CancelarActualizacion();
    }
    void btnSobrantes_Click(object sender, EventArgs e) {
      RevisarSobrantes();
    }
    static void btnTienda_Click(object sender, EventArgs e) {
      Registro.Escribir("El cliente abre la tienda desde el programa");
      // A failure to open the store is only logged; the user sees no message.
      try { Process.Start (Config.Tienda); }
      catch (Exception ex) { Registro.Escribir("No se ha podido abrir la tienda: "+ex.Message); }
    }
    void btnBorrarDescargas_Click(object sender, EventArgs e) {
      BorrarDescargas();
    }
    void btnQuitarPaises_Click(object sender, EventArgs e) {
      AbrirQuitarPaises();
    }
    static void lnkManual_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      try { Process.Start (Config.RaizPublica + "manual/wince/manual-actualizador-evvomex.html"); }
      catch (Exception ex) { Registro.Escribir("No he podido abrir el manual: "+ex.Message); }
    }
    void lnkTecnico_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      InfoTecnica();
      // InfoTecnica refreshes the content first, and Show(this) makes the window owned by this
      // one.
      if (!formTecnico.Visible) formTecnico.Show(this);
      formTecnico.Activate();
    }
    void Ventana_FormClosing(object sender, FormClosingEventArgs e) {
      // Closing is only questioned during an interactive update; any answer other than Yes cancels
      // it.
      if (trabajando && !op.Auto && MessageBox.Show(this, "Está actualizando. Si cierras ahora, el GPS se puede quedar a medias.\n\n¿Cerrar de todas formas?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        e.Cancel = true;
    }
    void Red_Avisar(string t) {
      Registro.Escribir("Aviso al cliente: "+t);
      if (IsHandleCreated && !IsDisposed)
        BeginInvoke((MethodInvoker)delegate {
          // During an update the notice goes to lblEstado, and the warning stays on for every text
          // except exactly "Conexión restablecida.", which clears it. When idle, the text goes to
          // the GPS help label.
          if (trabajando) { lblEstado.Text=t; pasos.Advertencia(t!="Conexión restablecida."); return; }
          lblAyudaGps.Text=t;
        });
    }
    void Registro_Linea(string t) {
      // Log lines that arrive before the handle exists or after disposal are not shown in the text
      // box.
      if (IsHandleCreated && !IsDisposed)
        BeginInvoke((MethodInvoker)delegate { txt.AppendText(t+Environment.NewLine); });
    }
    void vigia_Tick(object sender, EventArgs e) {
      Vigilar();
    }
    void Ventana_Shown(object sender, EventArgs e) {
      // With Config.SoloFotos set, nothing is logged, searched or checked.
      if (Config.SoloFotos) return;
      Registro.Escribir("Actualizador 3.5 arrancado"+(op.Auto?" en modo automatico":""));
      if (op.Auto) {
        Novedad.Mirar();
        // A blocked version in automatic mode exits with code 5 before Buscar runs, so the GPS is
        // never touched.
        if (Novedad.Bloquea) { Registro.Escribir("Esta version (3.5) ya no vale: la minima es la "+Novedad.Minima+". No se toca el GPS."); CodigoSalida=5; Close(); return; }
        Buscar (op.Carpeta, false);
        return;
      }
      Arrancar();
      // Arrancar runs first, and the version check does not delay the window. PonerNovedad is
      // queued only if the window still exists when the check ends.
      Task.Run(delegate{Novedad.Mirar();}).ContinueWith(delegate{ if (IsHandleCreated && !IsDisposed) BeginInvoke ((MethodInvoker)PonerNovedad); });
    }
    void act_YaNoSePuedeCancelar() {
      // Once the update reports that it can no longer be stopped, the cancel button is relabelled
      // and disabled.
      BeginInvoke((MethodInvoker)delegate { btnCancelar.Text="Ya no se puede cancelar"; btnCancelar.Enabled=false; });
    }

    void act_Paso(string t) {
      Registro.Escribir(t);
      BeginInvoke((MethodInvoker)delegate {
        lblEstado.Text=t;
        // PasoDe maps the status text to a step index; a negative result means no step. The
        // indicator only changes when the index differs from pasoActual.
        int a=PasoDe(t); if (a>=0 && a!=pasoActual) PonerPaso(a,false);
      });
    }
    void act_Avance(int pct, string t) {
      BeginInvoke((MethodInvoker)delegate {
        // The percentage is clamped to 0..100, so 104 shows "100 %" and -3 shows "0 %".
        int p=Math.Max(0,Math.Min(100,pct)); barra.Value=p; lblPct.Text=p+" %";
        if (!t.StartsWith("Descargando ")) lblEstado.Text=t; // el detalle se ve en "tiempo restante"
        int a=PasoDe(t); if (a>=0 && a!=pasoActual) PonerPaso(a,false);
      });
    }
    void act_Bajando(long hecho, long total, double bps) {
      BeginInvoke((MethodInvoker)delegate {
        lblBytes.Text=Util.Tam(hecho)+" de "+Util.Tam(total);
        // Remaining time is (total-hecho)/bps; with no speed yet, a "Calculando" text appears
        // instead. lblQueda is cleared because the time is already shown here.
        lblVelocidad.Text = bps>0 ? Util.Velocidad(bps)+"  ·  Quedan aprox. "+Util.Duracion((total-hecho)/bps) : "Calculando el tiempo restante…";
        lblQueda.Text="";
      });
    }
  }
}
