using System; 
using System.Runtime.InteropServices; 

namespace KNmPlRefBD
{
    /// <summary>
    /// COM interface for the non-Midas members. Set_Appserver has to be called before the others.
    /// </summary>
    [ComVisible(true)]
    [Guid("E8C6C745-54A9-45EB-8A33-5A6F6E390A5E")]
    public interface IKNmPlRef
    {
        void Set_Appserver(string host, string puerto);
        /// <summary>
        /// 0 is returned both when login communication fails and on timeout, with data 0.
        /// InicializaServer treats 1, or that data 0, as login failure.
        /// </summary>
        int ProgramLogin(object p_data_in,  out object p_data_out,out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN,out object pDataOUT,out string pStError);
    }
}
