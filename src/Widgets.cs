/*
 * Owner-drawn controls for a progress view: a rounded progress bar with a pulsing mode, a round
 * icon badge, a step list with per-step states, and a status line that picks its icon and colour
 * from its text. Each constructor turns on UserPaint, AllPaintingInWmPaint, OptimizedDoubleBuffer
 * and ResizeRedraw, so OnPaint draws the whole control double-buffered and a resize repaints it.
 * Callers change state through setters or methods that store fields and call Invalidate, and
 * OnPaint then draws from those fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvvoMex
{
    // Barra de progreso con los extremos redondeados.
    internal class Barra : Control
    {
        private static readonly Color Fondo = Color.FromArgb(233, 238, 245);
        private int valor;
        private Color color = Estilo.Azul;
        /// <summary>
        /// This timer is created only on the first Pulsar call, and its Enabled flag selects the
        /// pulsing mode in both OnPaint and the Value setter.
        /// </summary>
        private Timer pulso;
        /// <summary>
        /// The block offset used while pulsing steps by 2 through 0..128.
        /// </summary>
        private int paso;

        public Barra()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Value
        {
            get { return valor; }
            // Values are clamped to 0..100, and repainting happens only when the stored value
            // actually changes or the pulsing mode of Pulsar() ends, which any set does.
            set
            {
                int v = Math.Max(0, Math.Min(100, value));
                bool pulsaba = pulso != null && pulso.Enabled;
                if (pulsaba) pulso.Stop();
                if (v != valor || pulsaba) { valor = v; Invalidate(); }
            }
        }

        // Modo sin porcentaje: un bloque recorre la pista una y otra vez hasta que se pone Value.
        public void Pulsar()
        {
            // One timer serves all later calls, so calling again only restarts the sweep from 0.
            if (pulso == null)
            {
                pulso = new Timer { Interval = 30 };
                // At 30 ms a tick and 2 per tick, a full sweep of 65 ticks takes nominally about
                // 1.95 seconds before it wraps to 0.
                pulso.Tick += delegate { paso = (paso + 2) % 130; Invalidate(); };
            }
            paso = 0;
            pulso.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && pulso != null) pulso.Dispose();
            base.Dispose(disposing);
        }

        public Color ColorBarra
        {
            get { return color; }
            set { color = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            float radio = (Height - 1) / 2F;
            using (var fondo = Estilo.Redondo(new RectangleF(0, 0, Width - 1, Height - 1), radio))
            using (var pf = new SolidBrush(Fondo))
            {
                g.FillPath(pf, fondo);
            }
            if (pulso != null && pulso.Enabled)
            {
                // The block is 30% of the track and runs from just off the left end (paso 0) to
                // past the right end (paso 130), clipped to the track.
                float w = (Width - 1) * 0.3F, x = (Width - 1) * (paso - 30) / 100F;
                using (var pista = Estilo.Redondo(new RectangleF(0, 0, Width - 1, Height - 1), radio))
                using (var bloque = Estilo.Redondo(new RectangleF(x, 0, w, Height - 1), radio))
                using (var brocha = new SolidBrush(color))
                {
                    // Clipping to the track hides the block's overhang at both ends and keeps its
                    // edges inside the track's rounded shape.
                    g.SetClip(pista);
                    g.FillPath(brocha, bloque);
                    g.ResetClip();
                }
                return;
            }
            if (valor <= 0) return;
            // The filled part is never narrower than the height, so both rounded ends still fit:
            // with Width 201, Height 9 and valor 3, the computed 6 px is raised to 9.
            float anchura = Math.Max(Height, ((Width - 1) * valor) / 100F);
            // The gradient rectangle is kept at least 2 px wide so the brush never gets an empty
            // rectangle; it runs from Estilo.Suave of the colour to the colour itself.
            using (var barra = Estilo.Redondo(new RectangleF(0, 0, anchura, Height - 1), radio))
            using (var brocha = new LinearGradientBrush(
                    new RectangleF(0, 0, Math.Max(2, anchura), Height), Estilo.Suave(color, 0.12), color, LinearGradientMode.Horizontal))
            {
                g.FillPath(brocha, barra);
            }
        }
    }

    // Insignia redonda con un icono dentro.
    internal class Insignia : Control
    {
        private string simbolo = "";
        private Color color = Estilo.GrisClaro;

        public Insignia()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Poner(Color c, string s)
        {
            color = c;
            simbolo = s ?? "";
            Invalidate();
        }

        public Color Color { get { return color; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            // The badge is the largest circle that fits the smaller side, less 1 px.
            int d = Math.Min(Width, Height) - 1;
            using (var halo = new SolidBrush(Estilo.Suave(color, 0.82)))
            {
                g.FillEllipse(halo, 0, 0, d, d);
            }
            // The inner disc is inset by d/7 but at least 3 px, which leaves a ring of the
            // softened colour; d 48 gives a margin of 6, a 36 px disc and an icon font of about
            // 13.
            int margen = Math.Max(3, d / 7);
            using (var relleno = new SolidBrush(color))
            {
                g.FillEllipse(relleno, margen, margen, d - 2 * margen, d - 2 * margen);
            }
            using (var fuente = Estilo.Iconos((d - 2 * margen) * 0.36F))
            {
                // The text is laid over the full badge square so the icon is centred on both
                // circles.
                TextRenderer.DrawText(g, simbolo, fuente, new Rectangle(0, 0, d + 1, d + 1), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // Lista de pasos con su estado en el panel del progreso.
    internal class Pasos : Control
    {
        /// <summary>
        /// Each step takes a 30 px row and has an 18 px circle at x 9; Cx, which is 18, is the
        /// circle's centre, where the connector lines run.
        /// </summary>
        private const int Fila = 30;
        private const int D = 18;
        private const int Cx = 9 + D / 2;
        private readonly string[] nombres;
        private readonly int[] estado;   // 0 falta, 1 hecho, 2 en curso, 3 fallo
        private bool aviso;
        private static readonly Color Pendiente = Color.FromArgb(148, 163, 184);
        private static readonly Color Aro = Color.FromArgb(203, 213, 225);

        private static Font FNormal { get { return Estilo.Fuente("Segoe UI", 10F); } }
        private static Font FActual { get { return Estilo.Fuente("Segoe UI Semibold", 10F); } }

        public Pasos(string[] nombres)
        {
            this.nombres = nombres;
            estado = new int[nombres.Length];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Count { get { return nombres.Length; } }

        /// <summary>
        /// Steps before n are done, step n is failed or current, and later steps are pending,
        /// except that a last step that has not failed is shown done. With four steps,
        /// Poner(1,false) gives 1,2,0,0, Poner(3,false) gives 1,1,1,1 and Poner(2,true) gives
        /// 1,1,3,0. An n at or past the count marks all steps done, and any warning is cleared.
        /// </summary>
        public void Poner(int n, bool fallo)
        {
            aviso = false;
            for (int i = 0; i < estado.Length; i++)
            {
                estado[i] = i < n ? 1 : i == n ? (fallo ? 3 : (i == estado.Length - 1 ? 1 : 2)) : 0;
            }
            Invalidate();
        }

        /// <summary>
        /// Marks the first k steps done and the rest pending, which leaves no current step, and
        /// clears the warning.
        /// </summary>
        public void Hechos(int k)
        {
            aviso = false;
            for (int i = 0; i < estado.Length; i++) estado[i] = i < k ? 1 : 0;
            Invalidate();
        }

        /// <summary>
        /// The warning recolours the current step amber and swaps its dot for the warning icon; a
        /// repaint happens only when the flag changes.
        /// </summary>
        public void Advertencia(bool si)
        {
            if (aviso == si) return;
            aviso = si;
            Invalidate();
        }

        /// <summary>
        /// Returns the plain-text form of one step, its state symbol and then its name; i must be a
        /// valid index.
        /// </summary>
        public string Texto(int i)
        {
            return (estado[i] == 1 ? "✓" : estado[i] == 2 ? (aviso ? "⚠" : "●") : estado[i] == 3 ? "✕" : "○") + " " + nombres[i];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            for (int i = 0; i < nombres.Length; i++)
            {
                int y = i * Fila;
                bool actual = estado[i] == 2;
                Color colorActual = aviso ? Estilo.Ambar : Estilo.Azul;
                if (actual)
                {
                    using (var fondo = Estilo.Redondo(new RectangleF(1, y + 2, Width - 3, Fila - 4), 8F))
                    using (var brocha = new SolidBrush(Estilo.Suave(colorActual, 0.92)))
                    {
                        g.FillPath(brocha, fondo);
                    }
                }
                Rectangle rA = new Rectangle(9, y + 6, D, D);
                // Every step but the last gets a connector running from 3 px under its circle to 3
                // px above the next circle, which starts at y + 36. The connector turns green only
                // once this step is done and the next is no longer pending.
                if (i < nombres.Length - 1)
                {
                    using (var pluma = new Pen(estado[i] == 1 && estado[i + 1] != 0 ? Estilo.Verde : Estilo.Pista, 2F))
                    {
                        g.DrawLine(pluma, Cx, rA.Bottom + 3, Cx, y + Fila + 6 - 3);
                    }
                }
                // The current step gets a filled circle with either the warning icon or a 6 px
                // white dot at its centre.
                if (actual)
                {
                    using (var b = new SolidBrush(colorActual)) g.FillEllipse(b, rA);
                    if (aviso)
                    {
                        using (var f = Estilo.Iconos(7.5F))
                        {
                            TextRenderer.DrawText(g, Estilo.Aviso, f, rA, Color.White,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        }
                    }
                    else
                    {
                        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, rA.X + D / 2 - 3, rA.Y + D / 2 - 3, 6, 6);
                    }
                }
                else if (estado[i] == 1 || estado[i] == 3)
                {
                    using (var b = new SolidBrush(estado[i] == 1 ? Estilo.Verde : Estilo.Rojo)) g.FillEllipse(b, rA);
                    using (var f = Estilo.Iconos(7.5F))
                    {
                        TextRenderer.DrawText(g, estado[i] == 1 ? Estilo.Hecho : Estilo.Error, f, rA, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
                else
                {
                    // Pending steps draw only a ring, inset 1 px so the 2 px pen stays within the
                    // 18 px box.
                    using (var pluma = new Pen(Aro, 2F)) g.DrawEllipse(pluma, rA.X + 1, rA.Y + 1, D - 2, D - 2);
                }
                Color color = estado[i] == 0 ? Pendiente
                            : actual ? colorActual
                            : estado[i] == 3 ? Estilo.Rojo : Estilo.Gris;
                // Names start at x 38, right of the circle plus an 11 px gap; only the current
                // step uses semibold, and names that do not fit end with an ellipsis.
                TextRenderer.DrawText(g, nombres[i], actual ? FActual : FNormal,
                    new Rectangle(9 + D + 11, y, Math.Max(10, Width - D - 9 - 15), Fila), color,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // Linea de estado con un icono a la izquierda.
    internal class LineaEstado : Label
    {
        public LineaEstado()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The control repaints on every text change because OnPaint derives both the icon and
            // the colour from the text.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (string.IsNullOrEmpty(Text)) return;
            string t = Text.ToLowerInvariant();
            string sim;
            Color col;
            // The lowercased text is matched against fixed phrases in order, and the first branch
            // that matches wins; only reintentando may appear anywhere in the text, while every
            // other phrase must start it. Retry, offline and cancel messages get the amber
            // warning, completion messages the green check, and anything unmatched the blue sync
            // icon.
            if (t.Contains("reintentando") || t.StartsWith("conexión temporalmente") || t.StartsWith("sin conexión") || t.StartsWith("cancelando") || t.StartsWith("actualización cancelada"))
            {
                sim = Estilo.Aviso;
                col = Estilo.Ambar;
            }
            else if (t.StartsWith("conexión restablecida") || t.StartsWith("todo comprobado") || t.StartsWith("todo preparado") || t.StartsWith("actualización completada") || t.StartsWith("descarga completada") || t.StartsWith("listo"))
            {
                sim = Estilo.Hecho;
                col = Estilo.Verde;
            }
            else if (t.StartsWith("descargando"))
            {
                sim = Estilo.Descarga;
                col = Estilo.Azul;
            }
            else if (t.StartsWith("esperando"))
            {
                sim = Estilo.Info;
                col = Estilo.GrisClaro;
            }
            else
            {
                sim = Estilo.Sincro;
                col = Estilo.Azul;
            }
            // The icon fills a 22 px square at the left, and the text starts at x 28, wrapping by
            // word and ending with an ellipsis.
            using (var f = Estilo.Iconos(10.5F))
            {
                TextRenderer.DrawText(g, sim, f, new Rectangle(0, 0, 22, 22), col,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Only amber messages override ForeColor; every other class keeps the label's own text
            // colour.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(28, 3, Math.Max(10, Width - 28), Math.Max(10, Height - 3)),
                col == Estilo.Ambar ? Estilo.Ambar : ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
