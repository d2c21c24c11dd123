// Stand-in for ThoughtWorks.QRCode's encoder (not served by any registry here): the members that
// pelvetro calls, with the QR matrix made by the served QRCoder package.
using System;
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }
        public enum ERROR_CORRECTION { M }

        public ENCODE_MODE QRCodeEncodeMode = ENCODE_MODE.BYTE;
        public int QRCodeScale = 4;
        public int QRCodeVersion = 7;
        public ERROR_CORRECTION QRCodeErrorCorrect = ERROR_CORRECTION.M;

        /// <summary>
        /// Throws when the text does not fit the requested version. QRCodeScale pixels a module.
        /// </summary>
        public Image Encode(string content)
        {
            QRCodeGenerator.ECCLevel nivel = (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), QRCodeErrorCorrect.ToString());
            QRCodeData data = new QRCodeGenerator().CreateQrCode(content, nivel, false, false, QRCodeGenerator.EciMode.Default, QRCodeVersion);
            int n = data.ModuleMatrix.Count;
            Bitmap bmp = new Bitmap(n * QRCodeScale, n * QRCodeScale);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (data.ModuleMatrix[y][x]) g.FillRectangle(Brushes.Black, x * QRCodeScale, y * QRCodeScale, QRCodeScale, QRCodeScale);
            }
            return bmp;
        }
    }
}
