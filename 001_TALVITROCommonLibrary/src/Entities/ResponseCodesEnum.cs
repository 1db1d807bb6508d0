/*
 * Response codes with explicit values, so member order does not matter; the values are not
 * contiguous, and casting an unlisted integer gives an unnamed value.
 */
namespace TALVITRO.CommonLibrary.Entities
{
    public enum ResponseCodesEnum
    {
        Autorizado = 0,
        MovimientoInvalido = 11,
        AutorizadorNoDisPonible = 31,
        ServicioInactivo = 32,
        TarjetaInvalida = 14,
        ErrorBaseDatosAutorizador = 40,
        TimeOut = 62,
        ProductoNoDisponible = 80,
        TramaNoValida = 30,
        InvalidMount = 13,
        OperacionNoPermitida = 96,
        ErrorNoMapeado = 99,
        ComercioInvalido = 3,
        RetiroTarjeta = 4
    }
    
}
