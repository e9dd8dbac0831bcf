/*
 * Paints an option button by hand, left to right along a running x offset: first a themed radio or
 * check box glyph, then the control's own text, then an optional pill-shaped tag, then an optional
 * grey detail. The caller passes the checked and hover flags. The disabled look comes from the
 * control's Enabled property and switches every element to Estilo.Apagado.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace EvvoMex
{
    // Punto redondo/cuadrado + etiqueta en azul + detalle en gris.
    internal static class PintarOpcion
    {
        private static Font FDetalle { get { return Estilo.Fuente("Segoe UI", 9F); } }
        private static Font FEtiqueta { get { return Estilo.Fuente("Segoe UI Semibold", 7.5F); } }

        public static void Pintar(ButtonBase c, Graphics g, bool marcada, bool redonda, bool encima, string detalle, string etiqueta)
        {
            // The background is cleared first because each call repaints the full surface.
            g.Clear(c.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The glyph sits at x 0 and is centred for a 13 px height, so a 25 px control gives y
            // 6.
            Point pt = new Point(0, (c.Height - 13) / 2);
            if (redonda)
            {
                RadioButtonRenderer.DrawRadioButton(g, pt,
                    !c.Enabled
                        ? (marcada ? RadioButtonState.CheckedDisabled : RadioButtonState.UncheckedDisabled)
                        : (encima ? (marcada ? RadioButtonState.CheckedHot : RadioButtonState.UncheckedHot)
                                  : (marcada ? RadioButtonState.CheckedNormal : RadioButtonState.UncheckedNormal)));
            }
            else
            {
                CheckBoxRenderer.DrawCheckBox(g, pt,
                    !c.Enabled
                        ? (marcada ? CheckBoxState.CheckedDisabled : CheckBoxState.UncheckedDisabled)
                        : (encima ? (marcada ? CheckBoxState.CheckedHot : CheckBoxState.UncheckedHot)
                                  : (marcada ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal)));
            }
            // The text starts at 20 px, which leaves room for the glyph.
            int x = 20;
            var eti = TextRenderer.MeasureText(g, c.Text, c.Font, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, c.Text, c.Font, new Rectangle(x, 0, eti.Width + 2, c.Height),
                c.Enabled ? Estilo.Gris : Estilo.Apagado,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Each element moves x on by its width plus a gap: text 60 px wide moves x from 20 to
            // 87.
            x += eti.Width + 7;

            if (!string.IsNullOrEmpty(etiqueta))
            {
                var m = TextRenderer.MeasureText(g, etiqueta, FEtiqueta, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The tag background pads the measured text by 12 px across and 6 px down and is
                // centred vertically; a radius of half its height gives fully round ends.
                RectangleF rFondo = new RectangleF(x, (c.Height - m.Height - 6) / 2F, m.Width + 12, m.Height + 6);
                using (var path = Estilo.Redondo(rFondo, rFondo.Height / 2F))
                using (var b = new SolidBrush(c.Enabled ? Estilo.Suave(Estilo.Azul, 0.88) : Estilo.Suave(Estilo.Apagado, 0.75)))
                {
                    g.FillPath(b, path);
                }
                TextRenderer.DrawText(g, etiqueta, FEtiqueta, Rectangle.Round(rFondo),
                    c.Enabled ? Estilo.Azul : Estilo.Apagado,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += (int)rFondo.Width + 8;
            }

            if (!string.IsNullOrEmpty(detalle))
            {
                // The detail takes whatever width remains, never under 10 px, and is cut with an
                // ellipsis when it does not fit.
                TextRenderer.DrawText(g, detalle, FDetalle,
                    new Rectangle(x, 0, Math.Max(10, c.Width - x), c.Height),
                    c.Enabled ? Estilo.GrisClaro : Estilo.Apagado,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
