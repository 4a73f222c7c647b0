/*
 * Runs one library call per process from the command line: the first argument picks the call and
 * the rest are handed to it as strings, with bool.Parse and int.Parse used where the call wants a
 * flag or a number. Some calls print their result on standard output. A finished call exits with
 * 0, an unknown or missing method name with 2 and a usage line, and any exception with 1 after its
 * type name and message are written to standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using PDFManager;
using PDFManager.Model;
using PDFManager.ViewModel;

namespace Example
{
    /// <summary>
    /// Calls the library the way a caller does: the first argument names the method, the others
    /// are its own arguments in order, and what it returns is printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // These are the call's own arguments; a missing one raises IndexOutOfRangeException,
            // which the catch below turns into exit code 1.
            string[] a = args.Skip(1).ToArray();
            try
            {
                // With no arguments at all the empty string falls to the default branch, so the
                // process prints the usage line and exits with 2.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "CountPages":
                        Console.WriteLine(PdfDLL.CountPages(a[0]));
                        break;
                    case "EnumeratePages":
                        ((IPdfDLL)new PdfDLL()).EnumeratePages(a[0], a[1]);
                        break;
                    case "LateralEnumeratePages":
                        // The third argument is optional and is passed as null when absent.
                        PdfDLL.LateralEnumeratePages(a[0], a[1], a.Length > 2 ? a[2] : null);
                        break;
                    case "WriteKeyInPages":
                        PdfDLL.WriteKeyInPages(a[0], a[1], a[2]);
                        break;
                    case "SignPdfWithKeyOld":
                        // The third argument is a logo file path, and "-" passes a null logo (see
                        // Logo below).
                        PdfDLL.SignPdfWithKeyOld(a[0], a[1], Logo(a[2]), bool.Parse(a[3]), int.Parse(a[4]), a[5], a[6], a[7], a[8], a[9], a[10]);
                        break;
                    case "SignPdfWithKey":
                        PdfDLL.SignPdfWithKey(a[0], a[1], a[2], a[3], bool.Parse(a[4]), int.Parse(a[5]), a[6], a[7], a[8], a[9], a[10], a[11], a[12]);
                        break;
                    case "SignPdfWithCert":
                        Console.WriteLine(PdfDLL.SignPdfWithCert(a[0], a[1], a[2], a[3], bool.Parse(a[4]), int.Parse(a[5]), a[6], a[7], a[8], a[9]));
                        break;
                    case "CreateIndexPdf":
                        // Every argument from the tenth on becomes an item, so with exactly nine
                        // arguments the item array is empty.
                        PdfDLL.CreateIndexPdf(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a.Skip(9).ToArray());
                        break;
                    case "SignPdfCert":
                        Console.WriteLine(iTextClass.SignPdfCert(Pfx(a[0], a[1]), a[2], a[3], Logo(a[4]), bool.Parse(a[5]), int.Parse(a[6]), a[7], a[8]));
                        break;
                    case "CertData":
                        Console.WriteLine(iTextClass.CertData(Pfx(a[0], a[1]), a[2]));
                        break;
                    case "TryConnect":
                        Console.WriteLine(new DB(a[0], a[1], a[2]).TryConnect());
                        break;
                    case "GetEmpresa":
                        EmpresasViewModel empresa = new Empresas(a[0], a[1], a[2]).GetEmpresa(a[3]);
                        // A CNPJ that is not found gives a view model whose fields are null, which
                        // prints as a lone "|".
                        Console.WriteLine(empresa.EMP_CNPJ + "|" + empresa.EMP_NOME);
                        break;
                    default:
                        Console.Error.WriteLine("usage: Example.exe METHOD ARGUMENTS... (see README.md)");
                        return 2;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
            return 0;
        }

        // "-" stands for no logo.
        private static byte[] Logo(string path)
        {
            return path == "-" ? null : File.ReadAllBytes(path);
        }

        private static X509Certificate2 Pfx(string path, string password)
        {
            // The PFX file is opened with its password, and the Exportable flag marks the loaded
            // private key as exportable.
            return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
        }
    }
}
