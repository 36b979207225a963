/*
 * Defines the COM-visible contract, under a fixed interface GUID, through which COM clients reach
 * the gateway's session calls: choosing the server, logging in, generic requests, server date,
 * program paths and SQL execution.
 */
namespace KGnMgMenBD
{
    using System;

    using System.Runtime.InteropServices;

    [GuidAttribute("6128C593-C50F-4D17-B0C1-23F5F3B933DC")]
    [ComVisibleAttribute(true)]
    public interface IAppGateway
    {
        /// <summary>
        /// The implementing class creates its channel here, so this must be called before any other
        /// member.
        /// </summary>
        void Set_Appserver(string hostAndPort, string serviceName);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
