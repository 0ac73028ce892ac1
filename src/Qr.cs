/*
 * QR pictures for the connect window: the text (an address) becomes a new square black-on-white
 * bitmap of about the asked size. QRCoder picks the version the text needs at medium error
 * correction; each module is a whole number of pixels, centred in white with the quiet zone.
 */
using System;
using System.Drawing;
using QRCoder;

namespace Garrario {
    static class Qr {
        public static Bitmap Draw(string text, int size) {
            using (var g = new QRCodeGenerator())
            using (var q = g.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)) {
                var m = q.ModuleMatrix;   // 둘레 4칸 여백 포함
                int n = m.Count, px = Math.Max(1, size / n), side = Math.Max(size, n * px), o = (side - n * px) / 2;
                var b = new Bitmap(side, side);
                using (var gr = Graphics.FromImage(b)) {
                    gr.Clear(Color.White);
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < n; x++)
                            if (m[y][x]) gr.FillRectangle(Brushes.Black, o + x * px, o + y * px, px, px);
                }
                return b;
            }
        }
    }
}
