/*
 * Draws text and images on Letter pages through PDFsharp and scales caller coordinates into
 * points. pg_open has to come first, since it stores the output stream, starts the document and
 * sets the default font. Drawing calls open a page on first use through hoja. pg_pagina closes the
 * open page so the next drawing starts another, and pg_print writes the whole document to the
 * stream. pg_font sets the font and brush that later drawing uses.
 */
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace lib_pdf
{
    /// <summary>
    /// Page writer on PDFsharp. Callers place text on a page 2000 units wide, origin top left, y
    /// growing downwards; the page is Letter.
    /// </summary>
    public class Pdf_imp
    {
        /// <summary>
        /// 612 points is the Letter width, so x 1000 lands at 306 points; y uses the same factor,
        /// so the 792-point height is about 2588 units.
        /// </summary>
        const double escala = 612.0 / 2000;
        Stream salida;
        PdfDocument doc;
        XGraphics gfx;
        XFont fuente;
        XBrush brocha = XBrushes.Black;

        public int pg_open(Stream s, string orientacion)
        {
            try
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Fuentes();
                salida = s;
                doc = new PdfDocument();
                fuente = new XFont("Arial", 10);
                return 0;
            }
            catch (Exception) { return -1; }
        }

        XGraphics hoja()
        {
            if (gfx == null)
            {
                PdfPage p = doc.AddPage();
                p.Size = PdfSharp.PageSize.Letter;
                gfx = XGraphics.FromPdfPage(p);
            }
            return gfx;
        }

        public int pg_font(string familia, double tam, string color, string sub, string estilo)
        {
            fuente = new XFont(familia, tam, estilo == "BOLD" ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            // Only NEGRO changes the brush; any other color keeps the one in use.
            if (color == "NEGRO") brocha = XBrushes.Black;
            return 0;
        }

        public int pg_text(string texto, int x, int y)
        {
            hoja().DrawString(texto, fuente, brocha, x * escala, y * escala);
            return 0;
        }

        public int pg_image3(System.Drawing.Image img, int x, int y, int w, int h, string tipo)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                // Always encoded as JPEG, whatever tipo says.
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Position = 0;
                hoja().DrawImage(XImage.FromStream(ms), x * escala, y * escala, w * escala, h * escala);
                return 0;
            }
            catch (Exception) { return -2; }
        }

        public int pg_pagina()
        {
            // With no page open, hoja adds one first, so calling this twice in a row leaves a
            // blank page.
            hoja().Dispose();
            gfx = null;
            return 0;
        }

        public void pg_print()
        {
            doc.Save(salida, false);
        }
    }

    /// <summary>
    /// Gives PDFsharp the machine's fonts: Liberation Sans (Arial's metrics), else DejaVu Sans.
    /// </summary>
    class Fuentes : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familia, bool negrita, bool cursiva)
        {
            // Family and italics are not used: every request maps to the face Bold or Regular, and
            // GetFont then receives that name.
            return new FontResolverInfo(negrita ? "Bold" : "Regular");
        }

        public byte[] GetFont(string cara)
        {
            string[] archivos = {
                "/usr/share/fonts/truetype/liberation/LiberationSans-" + cara + ".ttf",
                "/usr/share/fonts/truetype/dejavu/DejaVuSans" + (cara == "Bold" ? "-Bold" : "") + ".ttf" };
            foreach (string a in archivos)
                if (File.Exists(a)) return File.ReadAllBytes(a);
            return null;
        }
    }
}
