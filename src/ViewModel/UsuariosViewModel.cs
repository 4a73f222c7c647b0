/*
 * Plain property bag holding a user code and name.
 */
namespace PDFManager.ViewModel
{
    public class UsuariosViewModel
    {
        public string USU_CODIGO { get; set; }
        public string USU_NOME { get; set; }
    }
}
