/*
 * Declares a dual COM interface, identified by its fixed GUID, through which COM clients call
 * EnumeratePages with an input and an output PDF path.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;

namespace PDFManager
{
    [Guid("337B4110-014C-4D61-8BF2-5E34A7865DF0")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPdfDLL
    {
        void EnumeratePages(string pdfFile, string outPdfFile);
    }
}
