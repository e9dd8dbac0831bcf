using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EvvoMex
{
    // Los campos de la ventana: el estado, las letras y los controles que arma el constructor.
    internal partial class Ventana : Form
    {
        // ---- lo que se está haciendo
        Opciones op;                        // la línea de órdenes
        Gps gps;                            // el GPS que se enseña; null sin GPS
        Actualizacion act;                  // la actualización en marcha (o la última)
        internal int CodigoSalida;          // lo que devuelve el programa al cerrarse (Inicio)
        bool trabajando, buscando;

        // ---- lo que tiene el GPS y lo que se le puede poner
        bool hayTomTom, hayRadares, haySave, hayVoces, hayPhoneme, hayPoi;
        bool hayDescargas, haySobrantes, avisoNoCabe, avisoYaEsta, yaActualizado;
        bool mapasAlDia, radaresAlDia;
        List<string> zonasQueFaltan = new List<string>();
        string versionRadares;
        Dictionary<string, string> puestoEnGps = new Dictionary<string, string>();
        string fechaPuesto = "";
        int unidadesAntes = -1;             // unidades que había en la última vuelta de Vigilar
        List<Sobrante> sobrantes = new List<Sobrante>();
        List<Sobrante> sobrantesQueEstorban = new List<Sobrante>();
        List<string> descargasHechas = new List<string>();
        List<string> programasSolo;
        string tarjetaDestino;
        List<ProgramaMtp> androides = new List<ProgramaMtp>();
        readonly List<Control> controlesPoi = new List<Control>();
        readonly List<KeyValuePair<ProgramaGps, ComboBox>> filasPoi = new List<KeyValuePair<ProgramaGps, ComboBox>>();
        string textoNovedad, versionNueva;
        string ultimoTecnico = "";          // el último error, para el modo técnico
        string rutaEntera = "";             // adónde van los mapas, entero (lo pone ADondeVan)
        int pasoActual, infoTop;
        float escala = 1f;                  // escala del lienzo; 1 = el diseño tal cual
        readonly Stopwatch relojHito = new Stopwatch();
        readonly Dictionary<Control, Rectangle> sitioDeNacimiento = new Dictionary<Control, Rectangle>();
        readonly Dictionary<Control, float> letraDeNacimiento = new Dictionary<Control, float>();

        // ---- letras (de mayor a menor las listas: se coge la primera que cabe)
        static readonly Font FNormal = new Font("Segoe UI", 10f);
        static readonly Font FGrande = new Font("Segoe UI Semibold", 14f);
        static readonly Font FModelo = new Font("Segoe UI Semibold", 11f);
        static readonly Font FAyuda = new Font("Segoe UI", 9.5f);
        static readonly Font FDatoNombre = new Font("Segoe UI Semibold", 7.5f);
        static readonly Font FDatoValor = new Font("Segoe UI", 9f);
        static readonly Font FOpcion = new Font("Segoe UI", 10f);
        static readonly Font FInfo = new Font("Segoe UI", 8.5f);
        static readonly Font FPct = new Font("Segoe UI Semibold", 24f);
        static readonly Font FFase = new Font("Segoe UI Semibold", 9f);
        static readonly Font FDato = new Font("Segoe UI", 10f);
        static readonly Font FResTitulo = new Font("Segoe UI Semibold", 13f);
        static readonly Font FResTexto = new Font("Segoe UI", 10f);
        Font FAyudaGps;                     // la de lblAyudaGps, para volver a ella
        static readonly Font[] TamanosResultado = {
            new Font("Segoe UI", 11f), new Font("Segoe UI", 10.5f), new Font("Segoe UI", 10f),
            new Font("Segoe UI", 9.5f), new Font("Segoe UI", 9f), new Font("Segoe UI", 8.5f) };
        static readonly Font[] TamanosEspacio = {
            new Font("Segoe UI", 9.5f), new Font("Segoe UI", 9f), new Font("Segoe UI", 8.5f), new Font("Segoe UI", 8f) };
        static readonly Color Cian = Color.FromArgb(0, 150, 170);

        // ---- controles (los crea el constructor)
        ToolTip ayuda;
        readonly Label[] datos = new Label[NombresDatos.Length];
        Label lblTitulo, lblEstadoGps, lblModeloGrande, lblAyudaGps, lblPoiResumen, lblLicencia, lblEspacio;
        Label lblPct, lblFase, lblBytes, lblVelocidad, lblQueda, lblOfertaPct, lblOfertaTexto;
        Label lblResTitulo, lblResTexto, lblNovedad, lblPoi, lblTecInfo;
        LineaEstado lblEstado;
        LinkLabel lnkPedido, lnkTecnico, lnkManual, lnkCarpeta, lnkCopia;
        Button btnNovedad, btnBuscar, btnTienda, btnActualizar, btnCancelar;
        BotonSecundario btnSobrantes, btnBorrarDescargas, btnAvanzadas, btnLimpiar, btnQuitarPaises;
        Insignia insEstadoGps, insResultado;
        TarjetaVisual cardAct, cardResultado;
        Panel cardOferta, lienzo;
        OpcionUnica rbCompleto, rbZonas, rbNada, rbSoloRadares, rbSoloSave, rbSoloPoi;
        Opcion chkTomTom, chkRadares, chkSave, chkVoces, chkPhoneme;
        CheckBox chkTarjeta;
        Pasos pasos;
        PictureBox pbFoto;
        Barra barra;
        Form formAvanzadas, formTecnico;
        CheckedListBox lstZonas;
        TextBox txt;
        System.Windows.Forms.Timer vigia;
    }
}
