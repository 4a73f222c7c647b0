/*
 * Static settings shared across the program; the PDF code prints url_validation on stamped pages
 * and appends a key to it when building QR codes.
 */
namespace PDFManager.Classes
{
    public static class Constants
    {
        public static string app_name = "Selvanor PDF Manager";
        public static string sis_codigo = "DLL";
        public static string VersaoLocal = "0.0.1";
        public static string temp_dir = @"C:\SELVANOR\Temp";
        
        /// <summary>
        /// data is concatenated without escaping, so callers must pass text already valid in a
        /// query string.
        /// </summary>
        public static string GetQRCodeURL(string data)
        {
            return "https://selvanor.com/QRCodeService/qrcode.php?s=2&e=L&d=" + data;
        }

        public static string url_validation = "https://documentos.example/sistema/validacoes/validar-documentos.asp";
    }
}
