using System;

namespace Albatross.Core.Licensing
{
    // -----------------------------------------------------------------------------------------
    // CONTRATO DE LA API DE CÓDIGOS EN LÍNEA (compartido por el backend y las apps de escritorio)
    //
    // Los records `OnlineLicenseDto` y `OnlineLicenseEvaluation` viven aquí para que viajen
    // idénticos por HTTP y para no reinventar la evaluación de estado en cada app.
    //
    // FORMATO DE FECHAS: este contrato usa fechas en dos formas distintas a propósito:
    //   · DateOnly (solo fecha)  -> campos de licencia: Vencimiento, ActivarAntesDe. Una fecha
    //     de vencimiento no tiene hora ni zona: es una fecha de calendario.
    //   · DateTimeOffset          -> sellos de evento: CreadoEn, ActivadoEn, UltimoContacto.
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// Forma canónica de una licencia en línea tal como viaja por la API. Es el contrato
    /// compartido entre el backend y las apps de escritorio, de modo que cada una proyecta este
    /// registro a su propia tabla sin redefinir los campos.
    /// </summary>
    /// <remarks>
    /// DiasVigencia viaja entero en días en lugar de una TimeSpan. Los campos de fecha usan
    /// DateOnly / DateTimeOffset; véase la nota sobre contrato de fechas arriba.
    /// </remarks>
    public sealed record OnlineLicenseDto(
        string Codigo,
        string Estado,
        string Origen,
        string Cliente,
        string RazonSocial,
        string Estacion,
        string Email,
        string Referencia,
        string Modulos,
        int? DiasVigencia,
        DateOnly? ActivarAntesDe,
        DateTimeOffset CreadoEn,
        string CodigoEquipo,
        DateTimeOffset? ActivadoEn,
        DateOnly? Vencimiento,
        string VersionApp,
        DateTimeOffset? UltimoContacto,
        bool EmailEnviado,
        string MotivoAnulacion);

    /// <summary>Estado calculado de una licencia para presentarse en la UI.</summary>
    public enum OnlineLicenseStatus { Activa, PorVencer, Vencida, SinUsar, Anulada }

    /// <summary>Resultado de evaluar una licencia: estado, días restantes y etiqueta listos para una columna.</summary>
    public sealed record OnlineLicenseEvaluation(OnlineLicenseStatus Estado, string Etiqueta, int? DiasRestantes, int Orden);

    /// <summary>
    /// Contrato de la API de licencias en línea y la evaluación de vigencia que las
    /// aplicaciones de escritorio comparten.
    /// </summary>
    public static class OnlineLicenses
    {
        /// <summary>Ruta relativa de la colección de licencias en la API remota.</summary>
        public const string RutaCodigos = "api/admin/codigos";

        /// <summary>
        /// Encabezado HTTP con que la aplicación manda su clave de administrador. Valor
        /// compartido para que el backend lo lea y el cliente lo escriba sin desalinearse por un typo.
        /// </summary>
        public const string EncabezadoClaveAdmin = "X-Admin-Key";

        /// <summary>Días con los que una licencia se anuncia como "por vencer" (umbral compartido).</summary>
        public const int DiasPorVencer = 15;

        /// <remarks>
        /// Compara el vencimiento contra la fecha de hoy que recibe: una licencia que
        /// "vence el 21-may" sirve todo el 21 y deja de servir a partir del 22. Anulada y
        /// Sin usar se deciden por el estado, no por fecha.
        /// </remarks>
        public static OnlineLicenseEvaluation Evaluar(OnlineLicenseDto c, DateOnly hoy)
        {
            // The voided check runs before any date check. A voided license with a future or
            // missing expiry date still reports Anulada. The state text is compared ignoring case.
            if (string.Equals(c.Estado, "Anulado", StringComparison.OrdinalIgnoreCase))
                return new OnlineLicenseEvaluation(OnlineLicenseStatus.Anulada, "Anulada", null, 5);

            // An unused ("Libre") code is decided by its state alone, ahead of the expiry date, so
            // it never reports days remaining.
            if (string.Equals(c.Estado, "Libre", StringComparison.OrdinalIgnoreCase))
                return new OnlineLicenseEvaluation(OnlineLicenseStatus.SinUsar, "Sin usar", null, 4);

            // Una licencia sin fecha de vencimiento no vence: se reporta activa y sin días restantes.
            if (c.Vencimiento is not { } venceEl)
                return new OnlineLicenseEvaluation(OnlineLicenseStatus.Activa, "Activa (perpetua)", null, 1);

            // DayNumber subtraction counts whole calendar days with no time or zone involved. For
            // example, expiry 21 May with today 6 May gives 15, and expiry 20 May with today 21
            // May gives -1.
            int dias = venceEl.DayNumber - hoy.DayNumber;
            // Expired licenses keep the negative count in DiasRestantes, so a caller can show how
            // many days ago the license lapsed. For example, -3 means it expired three days before
            // today.
            if (dias < 0)
                return new OnlineLicenseEvaluation(OnlineLicenseStatus.Vencida, "Vencida", dias, 3);
            // The threshold is inclusive. A result of 15 counts as "Por vencer" and 16 as
            // "Activa". A license that expires today (0 days) also lands here rather than in
            // Vencida.
            if (dias <= DiasPorVencer)
                return new OnlineLicenseEvaluation(OnlineLicenseStatus.PorVencer, "Por vencer", dias, 2);
            // A current license shares sort order 1 with perpetual licenses. Orden increases from
            // active (1) through expiring soon (2), expired (3) and unused (4) to voided (5).
            return new OnlineLicenseEvaluation(OnlineLicenseStatus.Activa, "Activa", dias, 1);
        }
    }
}
