using System.Text.Json.Serialization;

namespace Albatross.App.Comm {
    /// <summary>
    /// Function of a physical scale on the weighing screens.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ScaleRole {
        /// <summary>The scale takes entries and exits.</summary>
        Ambas = 0,
        /// <summary>The scale takes weighings that add to stock.</summary>
        Ingreso,
        /// <summary>The scale takes weighings that take from stock.</summary>
        Egreso,
    }
}
